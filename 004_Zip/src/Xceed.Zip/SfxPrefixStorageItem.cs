/*
 * A storage item standing for a self-extractor prefix at the start of a zip archive. Its key pins
 * it at offset 0 on disk 0, and it has no name. CurrentHeaderSize measures the prefix by writing
 * it into a discarding stream and taking the change in position, while WriteHeader writes it for
 * real with spanning breaks turned off. The item is never parsed back: ReadHeader throws and
 * SkipData returns 0. When the handler has no SfxPrefix, the size is 0 and nothing is written.
 */
using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  internal class SfxPrefixStorageItem : Xceed.Utils.Storage.StorageItem
  {
    public SfxPrefixStorageItem()
    : this( null )
    {
    }

    public SfxPrefixStorageItem( ZipHandler handler )
      : base( new Key() )
    {
      if( handler == null )
        throw new System.ArgumentNullException( "handler" );

      this.Handler = handler;
      // The prefix starts UpToDate, so it is only rewritten when the storage chooses to.
      this.State = StorageItemState.UpToDate;
    }

    public ZipHandler Handler;

    public override long CurrentHeaderSize
    {
      get
      {
        Xceed.Zip.Sfx.SfxPrefix prefix = this.Handler.SfxPrefix;

        if( prefix != null )
        {
          long prefixSize = 0;

          // Stream.Null discards the bytes and always reports position 0, so the wrapper supplies
          // the position used for measuring; the whole prefix is regenerated on each read of this
          // property.
          using( Stream derestrictorStream = new PositionedStream( Stream.Null ) )
          {
            prefixSize = derestrictorStream.Position;
            prefix.WriteSfxPrefix( derestrictorStream );
            prefixSize = derestrictorStream.Position - prefixSize;
          }

          return prefixSize;
        }

        return 0;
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
        bool result = false;

        // Updating in place is allowed only while the storage holds no items.
        if( this.Location.Storage.Items.Count == 0 )
        {
          result = true;
        }

        return result;
      }
    }

    public override bool IsPrefixItem
    {
      get
      {
        return true;
      }
    }

    public override long ReadHeader( ReadItemsSession session, Stream source )
    {
      throw new System.NotSupportedException();
    }

    public override long SkipData( ReadItemsSession session, Stream source )
    {
      return 0;
    }

    public override long WriteHeader( Stream dest )
    {
      Xceed.Zip.Sfx.SfxPrefix prefix = this.Handler.SfxPrefix;

      // The state becomes UpToDate whether or not a prefix exists.
      this.State = StorageItemState.UpToDate;

      if( prefix != null )
      {
        // The prefix can only be written through a stack that contains an ISpannedStream, because
        // breaks must be switched off on it.
        Xceed.Utils.Storage.ISpannedStream zipStream = Xceed.Utils.Streams.PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( dest );
        if( zipStream == null )
          throw new System.ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

        long writtenSize = 0;

        writtenSize = dest.Position;
        this.WriteSfxPrefix( prefix, zipStream, dest );
        writtenSize = dest.Position - writtenSize;

        writtenSize = this.CurrentHeaderSize;

        return writtenSize;
      }

      return 0;
    }

    private void WriteSfxPrefix( Xceed.Zip.Sfx.SfxPrefix prefix, Xceed.Utils.Storage.ISpannedStream spannedStream, System.IO.Stream stream )
    {
      if( spannedStream == null )
        throw new ArgumentNullException( "zipStream" );
      if( stream == null )
        throw new System.ArgumentNullException( "stream" );
      if( stream.CanWrite == false )
        throw new System.ArgumentException( "The stream must be writable.", "stream" );

      if( prefix == null )
        return;

      // AllowBreak is turned off around the write and restored in the finally block, even if
      // WriteSfxPrefix throws.
      spannedStream.AllowBreak = false;

      try
      {
        prefix.WriteSfxPrefix( stream );
      }
      finally
      {
        spannedStream.AllowBreak = true;
      }
    }

    /// <summary>
    /// A fixed key: the position is always offset 0 on disk 0, and its setters ignore any new
    /// value.
    /// </summary>
    private class Key : Xceed.Utils.Storage.StorageKey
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
  }
}
