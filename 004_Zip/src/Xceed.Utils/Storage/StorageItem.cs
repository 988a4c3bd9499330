/*
 * Abstract base for an item kept in a Storage: it holds a location key and a state, and derived
 * classes read and write the item's header, data and footer on streams. Building it with a storage
 * records that storage on the key and marks the item UpToDate; otherwise it stays Unassigned. The
 * default virtual members report no footer, no empty data, disk 0, persistence and in-place
 * updates allowed. The sized WriteHeader and WriteFooter overloads wrap the unsized ones and
 * enforce an exact byte count.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  internal abstract class StorageItem
  {
    #region Private Members
    private StorageKey m_location;
    private StorageItemState m_state = StorageItemState.Unassigned;
    #endregion Private Members

    #region Constructors
    protected StorageItem( Storage storage )
      : this( storage, new StorageKey() )
    {
    }

    /// <summary>
    /// Chains to the key-only constructor first, so a null location throws before the storage is
    /// checked.
    /// </summary>
    protected StorageItem( Storage storage, StorageKey location )
      : this( location )
    {
      if( storage == null )
        throw new ArgumentNullException( "storage" );

      m_location.Storage = storage;

      m_state = StorageItemState.UpToDate;
    }

    protected StorageItem()
      : this( new StorageKey() )
    {
    }

    /// <summary>
    /// Items built through this path without a storage keep the Unassigned state.
    /// </summary>
    protected StorageItem( StorageKey location )
    {
      if( location == null )
        throw new ArgumentNullException( "location" );

      m_location = location;
    }
    #endregion Constructors

    #region Public Properties
    public abstract long CurrentHeaderSize
    {
      get;
    }

    /// <summary>
    /// Defaults to the footer size recorded in the location key rather than computing one.
    /// </summary>
    public virtual long CurrentFooterSize
    {
      get
      {
        return this.Location.FooterSize;
      }
    }

    public virtual StorageKey Location
    {
      get
      {
        return m_location;
      }
    }

    public virtual StorageItemState State
    {
      get
      {
        return m_state;
      }
      set
      {
        m_state = value;
      }
    }

    public virtual bool AllowsUpdateInPlace
    {
      get
      {
        return true;
      }
    }

    public virtual bool ForcedLocation
    {
      get
      {
        return false;
      }
    }
    #endregion Public Properties

    public virtual bool IsPrefixItem
    {
      get
      {
        return false;
      }
    }

    public abstract string FullName
    {
      get;
      set;
    }

    public virtual bool IsPersistent
    {
      get
      {
        return true;
      }
    }

    public virtual uint DiskNumber()
    {
      return 0;
    }

    public abstract long ReadHeader( ReadItemsSession readItemsSession, Stream source );

    public abstract bool RequiresUpdateOnMove
    {
      get;
    }

    public abstract long SkipData( ReadItemsSession readItemsSession, Stream source );

    /// <summary>
    /// The default reads no footer and reports 0 bytes consumed.
    /// </summary>
    public virtual long ReadFooter( ReadItemsSession readItemsSession, Stream source )
    {
      return 0;
    }

    /// <summary>
    /// For in-place updates the rewritten header must fill exactly size bytes; writing 30 where 32
    /// were expected throws.
    /// </summary>
    public virtual void WriteHeader( Stream dest, long size )
    {
      long actual;

      if( ( actual = this.WriteHeader( dest ) ) != size )
        throw new FileSystemInternalException(
            String.Format(
            "A header update in-place of {0} bytes did not write the expected {1} bytes.", actual, size ) );
    }

    public virtual long WriteEmptyData( Stream dest )
    {
      return 0;
    }

    /// <summary>
    /// With the default WriteFooter returning 0, any nonzero expected size throws here.
    /// </summary>
    public virtual void WriteFooter( Stream dest, long size )
    {
      long actual;

      if( ( actual = this.WriteFooter( dest ) ) != size )
        throw new FileSystemInternalException(
            String.Format(
            "A footer update in-place of {0} bytes did not write the expected {1} bytes.", actual, size ) );
    }

    public abstract long WriteHeader( Stream dest );

    public virtual long WriteFooter( Stream dest )
    {
      return 0;
    }
  }
}
