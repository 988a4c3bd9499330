/*
 * A storage item for the 4-byte spanning signature at the start of the archive. It has a fixed key
 * at offset 0 on disk 0, no name and a constant header size of 4. It starts UpToDate and writes
 * only the signature; ReadHeader throws, and SkipData returns 0.
 */
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  internal class SpanningHeaderStorageItem : StorageItem
  {
    public SpanningHeaderStorageItem()
      : base( new Key() )
    {
      this.State = StorageItemState.UpToDate;
    }

    public override long CurrentHeaderSize
    {
      get
      {
        return 4;
      }
    }

    public override string FullName
    {
      get
      {
        return string.Empty;
      }

      set
      {
        // Ignored
      }
    }

    public override bool RequiresUpdateOnMove
    {
      get
      {
        return false;
      }
    }

    public override bool AllowsUpdateInPlace
    {
      get
      {
        return true;
      }
    }

    public override bool IsPrefixItem
    {
      get
      {
        return true;
      }
    }

    public override long ReadHeader( ReadItemsSession session, System.IO.Stream source )
    {
      throw new System.NotSupportedException();
    }

    public override long SkipData( ReadItemsSession session, System.IO.Stream source )
    {
      return 0;
    }

    public override long WriteHeader( System.IO.Stream dest )
    {
      // BitConverter uses the platform's byte order, and its 4 bytes match CurrentHeaderSize.
      byte[] buff = System.BitConverter.GetBytes( SpanningSignature );
      dest.Write( buff, 0, buff.Length );

      this.State = StorageItemState.UpToDate;

      return buff.Length;
    }

    /// <summary>
    /// The setters ignore new values, so the item always stays at offset 0 on disk 0.
    /// </summary>
    private class Key : StorageKey
    {
      public override long Offset
      {
        get
        {
          return 0;
        }
        set
        {
          // ignored
        }
      }

      public override uint DiskNumber
      {
        get
        {
          return 0;
        }
        set
        {
          // ignored
        }
      }
    }

    public const uint SpanningSignature = 0x08074B50;
  }
}
