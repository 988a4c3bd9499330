/*
 * Describes where an item's bytes sit in a storage: disk number, start offset, and the sizes of
 * its header, data and footer, none of which may be negative. TotalSize adds the three sizes. The
 * ordering operators delegate to StorageKeyComparer in its lenient mode, comparing by disk and
 * then offset.
 */
using System;
using Xceed.Utils.Exceptions;
using Xceed.FileSystem;

namespace Xceed.Utils.Storage
{
  internal class StorageKey
  {
    public StorageKey()
    {
    }

    #region Properties

    #region Storage Property

    public Storage Storage
    {
      get
      {
        return m_storage;
      }
      set
      {
        m_storage = value;
      }
    }

    #endregion Storage Property

    #region DiskNumber Property

    public virtual uint DiskNumber
    {
      get
      {
        return m_disk;
      }
      set
      {
        m_disk = value;
      }
    }

    #endregion DiskNumber Property

    #region Offset Property

    public virtual long Offset
    {
      get
      {
        return m_offset;
      }
      set
      {
        // A negative value is rejected through ThrowException before the field changes; the three
        // size setters follow the same rule.
        if( value < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "Offset",
            value, "The offset cannot be negative." );
        }
        m_offset = value;
      }
    }

    #endregion Offset Property

    #region HeaderSize Property

    public long HeaderSize
    {
      get
      {
        return m_headerSize;
      }
      set
      {
        if( value < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "HeaderSize",
            value, "The header size cannot be negative." );
        }
        m_headerSize = value;
      }
    }

    #endregion HeaderSize Property

    #region DataSize Property

    public long DataSize
    {
      get
      {
        return m_dataSize;
      }
      set
      {
        if( value < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "DataSize",
            value, "The data size cannot be negative." );
        }
        m_dataSize = value;
      }
    }

    #endregion DataSize Property

    #region FooterSize Property

    public long FooterSize
    {
      get
      {
        return m_footerSize;
      }
      set
      {
        if( value < 0 )
        {
          ThrowException.ThrowArgumentOutOfRangeException( "FooterSize",
            value, "The footer size cannot be negative." );
        }
        m_footerSize = value;
      }
    }

    #endregion FooterSize Property

    #region TotalSize Property

    public long TotalSize
    {
      get
      {
        // The checked sum throws OverflowException instead of wrapping; e.g. header 30, data 200
        // and footer 0 give 230.
        return checked( m_headerSize + m_dataSize + m_footerSize );
      }
    }

    #endregion TotalSize Property

    #endregion Properties

    /// <summary>
    /// Returns the key to its initial state, including dropping the storage reference.
    /// </summary>
    public void Clear()
    {
      m_storage = null;
      m_disk = 0;
      m_offset = 0;
      m_headerSize = 0;
      m_dataSize = 0;
      m_footerSize = 0;
    }

    #region Operators

    /// <summary>
    /// In lenient mode, null keys and keys at the same disk and offset compare equal, so both &lt;
    /// and &gt; return false for them.
    /// </summary>
    public static bool operator <( StorageKey left, StorageKey right )
    {
      return ( StorageKeyComparer.Compare( left, right, false ) < 0 );
    }

    public static bool operator >( StorageKey left, StorageKey right )
    {
      return ( StorageKeyComparer.Compare( left, right, false ) > 0 );
    }

    #endregion Operators

    #region Overrides

    public override String ToString()
    {
      // e.g. disk 1, offset 100 and sizes 30, 200 and 0 give "1:100:230".
      return String.Format( "{0}:{1}:{2}", m_disk, m_offset, this.TotalSize );
    }

    #endregion Overrides

    private Storage m_storage;
    private uint m_disk;
    private long m_offset;
    private long m_headerSize;
    private long m_dataSize;
    private long m_footerSize;
  }
}
