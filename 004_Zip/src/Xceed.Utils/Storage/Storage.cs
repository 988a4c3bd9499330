/*
 * Keeps track of the items stored one after another in a storage file: it reads them from an
 * existing file, hands out read and write streams for single items, and commits pending changes.
 * Items live in a sorted list keyed by their own location object. Reading fills that list, AddItem
 * and OpenWrite append at the end, and RemoveItem leaves a discarded placeholder wherever an item
 * held bytes. RequiresUpdate decides whether the next Update can patch the file in place; if not,
 * Update builds a commit file and MoveItems copies unchanged runs and rewrites changed items into
 * it. Items that cannot go into the file itself are sent to prefix or slave storages, which the
 * commit moves in before and after the owner's items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  /// <summary>
  /// Subclasses must supply CreateItem, and split or spanned storages must override DoChangeDisk,
  /// because the base version throws. Reference counting on the handler follows one pattern
  /// throughout: each public operation calls AddReference first and ReleaseReference in a finally
  /// block.
  /// </summary>
  [DebuggerDisplay( "D={m_currentDisk} S={m_slave} {m_storageFile}" )]
  internal abstract class Storage : IBatchUpdateable, ISpannedStorage
  {
    /// <summary>
    /// Marks a disk number that is not known. An unknown current or last disk makes IsOnLastDisk
    /// true, and GetSafeLastDiskNumber turns an unknown last disk into 0.
    /// </summary>
    public const uint UnknownDiskNumberIndicator = uint.MaxValue;
    public const uint LastDiskNumberIndicator = 0;

    private StorageHandler m_handler;
    /// <summary>
    /// The file currently being read or written. ChangeDisk and DiskChanged replace it with another
    /// disk's file, and Update may replace it with the file returned by OnUpdateCreatingCommitFile.
    /// </summary>
    private AbstractFile m_storageFile;
    /// <summary>
    /// Gets BeginUpdate/EndUpdate calls. It is resolved in the constructor and is null when neither
    /// the file nor its root folder provides batching, in which case the batch methods do nothing.
    /// </summary>
    private IBatchUpdateable m_storageBatch;
    /// <summary>
    /// A storage stream kept after a read stream closes, so the next OpenRead can reuse it. It is
    /// only kept when the storage is neither split nor spanned.
    /// </summary>
    private Stream m_cachedReadStream;
    /// <summary>
    /// Number of read streams handed out and not yet closed. It changes only under the handler
    /// lock, and Available needs it to be zero.
    /// </summary>
    private int m_busyReadStreams;
    /// <summary>
    /// The underlying write stream left over from the last item write. OpenWrite and Update reuse
    /// it, and CloseCachedStreams runs Complete on it before closing it.
    /// </summary>
    private Stream m_cachedWriteStream;
    /// <summary>
    /// The underlying stream used by the item write that is currently open. Only one write can be
    /// open at a time; while this is set, OpenWrite redirects the item to a slave storage.
    /// </summary>
    private Stream m_busyWriteStream;
    /// <summary>
    /// The key of each entry is the item's own Location object, ordered by mg_keyComparer. Any
    /// change to a location's offset or sizes therefore happens only while the item is out of the
    /// list: remove it, change the key, then add it again. Editing the key in place would leave the
    /// list out of order.
    /// </summary>
    private SortedList<StorageKey, StorageItem> m_items;
    /// <summary>
    /// Set by RequiresUpdate and cleared at the end of Update. It is exposed through
    /// DoesRequireUpdate.
    /// </summary>
    private bool m_requiresUpdate;
    /// <summary>
    /// Starts true and is cleared by any change that would shift bytes already in the file, such as
    /// removing an item that held data, a header whose size changed, or a split or spanned archive.
    /// Update resets it to true in its finally block.
    /// </summary>
    private bool m_canUpdateInPlace;
    /// <summary>
    /// Storages created for prefix items that could not be written here. MoveItems moves their
    /// items ahead of this storage's own items.
    /// </summary>
    private Queue<Storage> m_prefixStorages;
    /// <summary>
    /// Storages created for items that could not be written here. UpdateItems and MoveItems append
    /// their items after this storage's own items.
    /// </summary>
    private Queue<Storage> m_slaveStorages;
    /// <summary>
    /// Disk holding m_storageFile, or UnknownDiskNumberIndicator. OnStorageFileOpened sets it to 0
    /// the first time the file is opened for writing while it is unknown.
    /// </summary>
    private uint m_currentDisk;
    /// <summary>
    /// A slave reports itself as neither split nor spanned and as always on its last disk. The flag
    /// is set by FindPrefixStorage and FindSlaveStorage on the storages they create.
    /// </summary>
    private bool m_slave;
    /// <summary>
    /// When set, MoveItems keeps the items located before it where they are, and Update uses its
    /// disk as the first disk of a split or spanned commit file. Update clears it in its finally
    /// block.
    /// </summary>
    private StorageItem m_firstUpdatedItem;
    /// <summary>
    /// Items added with no bytes written yet. The next write or in-place update writes them as
    /// empty entries ahead of anything else.
    /// </summary>
    private List<StorageItem> m_emptyItems;
    private static StorageKeyComparer mg_keyComparer = new StorageKeyComparer();

    protected abstract StorageItem CreateItem();


    public Storage( StorageHandler handler, AbstractFile storageFile )
      : this( handler, storageFile, Storage.UnknownDiskNumberIndicator, false )
    {
    }

    public Storage( StorageHandler handler, AbstractFile storageFile, uint diskNumber )
      : this( handler, storageFile, diskNumber, false )
    {
    }

    /// <summary>
    /// Both the handler and the file are required; a null for either throws ArgumentNullException.
    /// </summary>
    public Storage( StorageHandler handler, AbstractFile storageFile, uint diskNumber, bool slave )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      if( storageFile == null )
        throw new ArgumentNullException( "storageFile" );

      m_slave = slave;

      m_items = new SortedList<StorageKey, StorageItem>( mg_keyComparer );
      m_emptyItems = new List<StorageItem>();
      m_canUpdateInPlace = true;

      m_prefixStorages = new Queue<Storage>();
      m_slaveStorages = new Queue<Storage>();

      m_handler = handler;
      m_storageFile = storageFile;
      m_currentDisk = diskNumber;
      // Looks up a non-public instance property named BatchUpdateable on the file's runtime type.
      // When the type has no such property, GetProperty returns null, the call on it throws, and
      // the catch falls back to the file's root folder, if that folder implements
      // IBatchUpdateable.
      try
      {
        System.Reflection.PropertyInfo propertyInfo =
          storageFile.GetType().GetProperty( "BatchUpdateable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic );
        m_storageBatch = propertyInfo.GetGetMethod( true ).Invoke( storageFile, null ) as IBatchUpdateable;
      }
      catch
      {
        //folder doesn't hav the property batchupdatable
        m_storageBatch = storageFile.RootFolder as IBatchUpdateable;
      }
    }


    /// <summary>
    /// Values in key order. This is a live view of the sorted list, so it changes as items are
    /// added or removed.
    /// </summary>
    public IList<StorageItem> Items
    {
      get
      {
        return m_items.Values;
      }
    }

    public IEnumerable<Storage> Slaves
    {
      get
      {
        return m_slaveStorages;
      }
    }

    public bool Slave
    {
      get
      {
        return m_slave;
      }
    }

    /// <summary>
    /// True only when no item write is open and every read stream handed out has been closed. Slave
    /// lookups only reuse storages for which this is true.
    /// </summary>
    public bool Available
    {
      get
      {
        return m_busyWriteStream == null && m_busyReadStreams == 0;
      }
    }

    public bool CanUpdateInPlace
    {
      get
      {
        return m_canUpdateInPlace;
      }
    }

    public bool DoesRequireUpdate
    {
      get
      {
        return m_requiresUpdate;
      }
    }

    /// <summary>
    /// Returns the first item in key order when its offset is zero or less, and null otherwise,
    /// including when the list is empty. Later items never replace the first one found: the loop
    /// only continues past a zero-size item at offset zero and then stops at the next item with a
    /// positive offset. RequiresUpdate compares a prefix item against this to tell whether it would
    /// land after existing content.
    /// </summary>
    public StorageItem FirstItem
    {
      get
      {
        StorageItem firstItem = null;
        foreach( StorageItem item in m_items.Values )
        {
          if( item.Location.Offset > 0 )
            break;

          if( firstItem == null )
            firstItem = item;

          if( item.Location.TotalSize > 0 )
            break;
        }

        return firstItem;
      }
    }

    public StorageHandler Handler
    {
      get
      {
        return m_handler;
      }
    }

    /// <summary>
    /// A slave always reports 0 here and in LastDiskNumber, and false for AllowSpanning and the
    /// split/spanned checks, so slave files are written as single plain files whatever the
    /// handler's settings are.
    /// </summary>
    public ulong SplitSize
    {
      get
      {
        return this.Slave ? 0 : this.Handler.SplitSize;
      }
    }

    public bool AllowSpanning
    {
      get
      {
        return ( this.Slave == false ) && this.Handler.AllowSpanning;
      }
    }

    public uint CurrentDiskNumber
    {
      get
      {
        return m_currentDisk;
      }
    }

    public uint LastDiskNumber
    {
      get
      {
        return this.Slave ? 0 : this.Handler.LastDiskNumber;
      }
    }

    /// <summary>
    /// True for any slave. Otherwise it is true when either the last disk number or the current
    /// disk number is unknown, or when both are known and equal. For example, current 2 and last 4
    /// gives false, so OpenWrite changes disk before appending.
    /// </summary>
    public bool IsOnLastDisk
    {
      get
      {
        if( !this.Slave )
        {
          uint lastDiskNumber = this.LastDiskNumber;
          return ( lastDiskNumber == Storage.UnknownDiskNumberIndicator )
            || ( m_currentDisk == Storage.UnknownDiskNumberIndicator )
            || ( m_currentDisk == lastDiskNumber );
        }

        return true;
      }
    }

    public bool HaveCurrentDiskNumber
    {
      get
      {
        return ( m_currentDisk != Storage.UnknownDiskNumberIndicator );
      }
    }

    public bool HaveLastDiskNumber
    {
      get
      {
        return ( this.LastDiskNumber != Storage.UnknownDiskNumberIndicator );
      }
    }

    /// <summary>
    /// Maps an unknown last disk to 0, so the result can always be used as a disk to change to.
    /// </summary>
    public uint GetSafeLastDiskNumber()
    {
      uint lastDiskNumber = this.LastDiskNumber;
      if( lastDiskNumber != Storage.UnknownDiskNumberIndicator )
        return lastDiskNumber;

      return 0;
    }

    public bool IsSplittingOrSpanning
    {
      get
      {
        return this.Slave ? false : this.Handler.IsSplittingOrSpanning;
      }
    }

    public bool IsSplitOrSpanned
    {
      get
      {
        return this.Slave ? false : this.Handler.IsSplitOrSpanned;
      }
    }

    /// <summary>
    /// Reads every item from the source into this storage. A spanned stream found anywhere in the
    /// source's pass-through chain is passed along to DoReadItems and the hooks, or null if there
    /// is none. The read session, if the subclass creates one, gets a reference to the live item
    /// list.
    /// </summary>
    public void ReadItems( FileSystemEventsSession session, Stream source )
    {
      if( source == null )
        throw new ArgumentNullException( "source" );
      ReadItemsSession readItemsSession = CreateReadItemsSession( session, source );

      if( readItemsSession != null )
        readItemsSession.Items = m_items;

      ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( source );
      DoReadItems( session, readItemsSession, source, spannedStream );
    }

    /// <summary>
    /// Calls ReadItem until it reports the end of the storage. Each item read gets its disk number,
    /// then its data is skipped and its footer read, both of which advance the source to the next
    /// item. An item returned together with endOfStorage skips these steps and is stored with only
    /// what ReadItem filled in. Adding a second item whose key equals an existing one makes
    /// SortedList.Add throw.
    /// </summary>
    protected virtual void DoReadItems( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream )
    {
      bool endOfStorage = false;
      while( !endOfStorage )
      {
        StorageItem item = this.ReadItem( session, readItemsSession, source, spannedStream, ref endOfStorage );

        if( item != null )
        {
          StorageKey location = item.Location;
          if( !endOfStorage )
          {
            location.DiskNumber = item.DiskNumber();
            location.DataSize = item.SkipData( readItemsSession, source );
            location.FooterSize = item.ReadFooter( readItemsSession, source );
          }
          location.Storage = this;

          m_items.Add( location, item );
          this.Handler.AddItem( item );
          this.OnItemRead( session, readItemsSession, source, spannedStream, item );
        }
      }
    }

    /// <summary>
    /// Opens a stream over one item's data. The item must already be in this storage, or an
    /// internal exception is thrown. Any cached write stream is closed and completed first, so
    /// pending writes are finalized before reading. The stream returned holds a handler reference
    /// and one busy-read count, and both are released when the stream is closed.
    /// </summary>
    public Stream OpenRead( FileSystemEventsSession session, StorageItem item, object context )
    {
      StorageKey location = item.Location;
      if( !m_items.ContainsKey( location ) )
        throw new FileSystemInternalException( "Item not found." );

      uint currentDiskNumber = this.CurrentDiskNumber;
      uint diskNumber = location.DiskNumber;
      long offset;
      long dataSize;

      Stream storageStream = null;
      Stream readStream;
      IDisposable handlerLock;
      // Offset and size arithmetic is checked, so a location that overflows long throws instead of
      // wrapping.
      checked
      {
        offset = location.Offset + location.HeaderSize;
        dataSize = location.DataSize;

        Handler.AddReference();
        CloseCachedStreams( true );
        try
        {
          storageStream = null;
          readStream = null;

          // The cached read stream is taken under the lock, so two readers never share it. It is
          // dropped if the item is on another disk, or if it is forward-only and already past the
          // item's data.
          using (handlerLock = Handler.AcquireLockToken())
          {
            m_busyReadStreams++;

            if( m_cachedReadStream != null )
            {
              storageStream = m_cachedReadStream;
              m_cachedReadStream = null;

              if( ( diskNumber != currentDiskNumber )
                || ( storageStream is ForwardSeekableStream && offset < storageStream.Position ) )
              {
                storageStream.Close();
                storageStream = null;
              }
            }

          }

          // Without a usable cached stream, switch to the item's disk if needed and open the file
          // again, which also wraps non-seekable files for forward seeking.
          if( storageStream == null )
          {
            if( diskNumber != currentDiskNumber )
            {
              ChangeDisk( session, diskNumber, DiskRequiredReason.Reading );
            }

            storageStream = OnOpenReadOpenStorageFile();
          }

          try
          {
            readStream = OnStorageFileOpened( session, storageStream, false );

            readStream = OnReadStreamOpened( session, item, readStream, context );

            readStream = OnPreparingReadStream( session, item, readStream, context );

            // Recomputed from the location after the hooks have run, so the seek uses the values
            // current at this point.
            offset = location.Offset + location.HeaderSize;
            dataSize = location.DataSize;

            // A non-seekable stream can still move forward, so only a position already past the
            // data is an error. For example, with a position of 500 and a target of 300 on a
            // non-seekable stream, the exception is thrown.
            if( readStream.Position != offset ) //if we already have the right position, dont do anything
            {
              if( ( readStream.CanSeek == true ) || ( readStream.Position < offset ) )
              {
                readStream.Seek( offset, SeekOrigin.Begin );
              }
              else
              {
                throw new FileSystemInternalException( "A non-seekable stream was open on a file, with a position already behind the target offset." );
              }
            }

            // The storage stream travels as user data, so that NotifyStream_ClosingReadStream can
            // cache or close it and release the reference and busy count when the reader closes.
            NotifyStream notifyStream =
              new NotifyStream( readStream, storageStream )
              {
                Transient = true
              };
            notifyStream.ClosingStream += ( sender, e ) => NotifyStream_ClosingReadStream( sender, ( NotifyStreamArgs )e );

            // The window is given the data offset and size.
            return new WindowStream( notifyStream, offset, dataSize );
          }
          catch( Exception ex )
          {
            if( readStream != null )
              readStream.Close();
            else
              storageStream.Close();
            throw new Exception( "Storage.OpenRead(): When attempting to prepare the opened stream for reading.", ex );
          }
        }
        catch( Exception ex )
        {
          using (handlerLock = Handler.AcquireLockToken())
          {
            m_busyReadStreams--;
          }

          Handler.ReleaseReference();
          throw new Exception( "Storage.OpenRead(): When attempting to open the stream.", ex );
        }
      } //checked
    }

    /// <summary>
    /// Opens the current file for reading with the widest sharing that is accepted: ReadWrite, then
    /// Read, then None. It falls back only when a FileSystemNotSupportedException is thrown; other
    /// exceptions pass through. A non-seekable result is wrapped so that later seeks can move
    /// forward.
    /// </summary>
    public Stream OnOpenReadOpenStorageFile()
    {
      Stream storageStream = null;
      FileSystemEvents events = FileSystemEvents.Empty;
      FileOptions options = FileOptions.RandomAccess;

      try
      {
        storageStream = m_storageFile.OpenRead( events, null, FileShare.ReadWrite, options );
      }
      catch( FileSystemNotSupportedException )
      {
        try
        {
          storageStream = m_storageFile.OpenRead( events, null, FileShare.Read, options );
        }
        catch( FileSystemNotSupportedException )
        {
          storageStream = m_storageFile.OpenRead( events, null, FileShare.None, options );
        }
      }

      if( ( storageStream.CanSeek == false ) && ( storageStream is ForwardSeekableStream == false ) )
        storageStream = new ForwardSeekableStream( storageStream );

      return storageStream;
    }

    public void RequiresUpdate( StorageItem item )
    {
      this.RequiresUpdate( item, true );
    }

    /// <summary>
    /// Records that the item (or, when item is null, only the ending) has changed, and narrows
    /// m_canUpdateInPlace. With allowAdd, an item that has no storage yet is appended at the next
    /// free location. The handler is always told that an update is required, whatever the item's
    /// state.
    /// </summary>
    public void RequiresUpdate( StorageItem item, bool allowAdd )
    {
      Handler.AddReference();
      try
      {
        m_requiresUpdate = true;

        if( item != null )
        {
          StorageKey location = item.Location;
          switch( item.State )
          {
            case StorageItemState.NeedUpdate:
              {
                if( allowAdd && location.Storage == null )
                  this.AddItem( item );

                // A prefix item can only be patched in place if it lies after the current first
                // item. If it would come before it, bytes would have to be shifted.
                if( item.IsPrefixItem && m_canUpdateInPlace )
                {
                  StorageItem firstItem = this.FirstItem;
                  if( ( firstItem != null ) && ( firstItem != item ) )
                    m_canUpdateInPlace = ( location > firstItem.Location );
                }

                m_canUpdateInPlace &= ( this.IsSplitOrSpanned == false && this.IsSplittingOrSpanning == false );

                // In place also requires the header to keep its size. Either the item has not been
                // written yet (header size 0), or the current header is exactly as long as the one
                // on disk. For example, a 46-byte header that would now need 50 bytes forces a
                // full rewrite.
                m_canUpdateInPlace =
                  m_canUpdateInPlace
                  && ( ( location.HeaderSize == 0 ) || ( location.HeaderSize == item.CurrentHeaderSize ) );
              }
              break;

            case StorageItemState.Discarded:
              {
                // A discarded item leaves in-place updating allowed when it never held bytes.
                // Otherwise it is allowed only when the archive is neither split nor spanned, and
                // RemoveItem then clears the flag anyway for an item with bytes.
                m_canUpdateInPlace &=
                  ( location.TotalSize == 0 )
                  || ( this.IsSplitOrSpanned == false && this.IsSplittingOrSpanning == false );

                this.RemoveItem( item );
              }
              break;
            default:
              break;
          }
        }
        else
        {
          // Only the ending changes (the zip comment): not in place in a split or spanned archive, or while splitting or spanning, as for items.
          m_canUpdateInPlace &= ( this.IsSplitOrSpanned == false && this.IsSplittingOrSpanning == false );
        }

        Handler.RequiresUpdate();
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    public Stream CreateWrite( FileSystemEventsSession session, StorageItem item )
    {
      return OpenWrite( session, item, true );
    }

    public Stream OpenWrite( FileSystemEventsSession session, StorageItem item )
    {
      return OpenWrite( session, item, false );
    }

    /// <summary>
    /// Returns a stream for writing an item's header and data at the end of this storage. Without
    /// createWrite, the item must already belong here and is removed first, leaving a discarded
    /// placeholder if it held bytes. The write goes directly into the file only when in-place
    /// updating is still possible and no other write is open. Otherwise the item is cleared, marked
    /// NeedUpdate and handed to a prefix or slave storage, whose stream is returned instead.
    /// </summary>
    public virtual Stream OpenWrite( FileSystemEventsSession session, StorageItem item, bool createWrite )
    {
      if( !createWrite && item.Location.Storage != this )
        throw new FileSystemInternalException( "Opening invalid storage for writing." );

      Handler.AddReference();
      try
      {
        Stream storageStream = null;

        if( !createWrite )
        {
          this.RemoveItem( item );
        }

        // A cached write stream is already positioned in the right file. Only a freshly opened
        // file may need a disk change first, to the last known disk, or disk 0 when that is
        // unknown.
        if( m_canUpdateInPlace && m_busyWriteStream == null )
        {
          try
          {
            if( m_cachedWriteStream != null )
            {
              storageStream = m_cachedWriteStream;
              m_cachedWriteStream = null;
            }
            else
            {
              bool needsDiskChange = !this.IsOnLastDisk;
              this.OnDeterminingStorageFileForWriting( session, item, ref needsDiskChange );

              if( needsDiskChange )
              {
                uint currentDisk = this.GetSafeLastDiskNumber();
                this.ChangeDisk( session, currentDisk, DiskRequiredReason.Updating );
              }

              //no need for outside events here...
              storageStream = OpenWriteStorageFile();
              if( storageStream != null )
              {
                storageStream = OnStorageFileOpened( session, storageStream, true );
              }

            }
          }
          catch
          {
            if( storageStream != null )
              storageStream.Close();
            storageStream = null;
          }
        }

        // The item's location is cleared and its state set before the slave adds it, so the slave
        // gives it its own next offset.
        if( storageStream == null )
        {
          //Can't write, we must put this item into a slave storage.
          Storage slave = this.FindSlaveStorage( item );

          item.Location.Clear();
          item.State = StorageItemState.NeedUpdate;
          slave.RequiresUpdate( item );

          storageStream = slave.OpenWrite( session, item );
        }
        else
        {
          // The next free position is the end of the last item in key order. NextDisk is read into
          // diskNumber here but is not used later in this method.
          uint diskNumber = this.NextDisk;
          long offset = this.NextOffset;

          // A seekable stream jumps to the end. A PositionedStream that cannot seek must already
          // be there. Any other stream is wrapped so that its position starts at the expected
          // offset.
          if( storageStream.CanSeek )
          {
            storageStream.Seek( offset, SeekOrigin.Begin );
          }
          else if( storageStream is PositionedStream )
          {
            if( offset != storageStream.Position )
              throw new FileSystemInternalException( "Invalid position while writing item to a non-seekable stream." );
          }
          else
          {
            storageStream = new PositionedStream( storageStream, offset );
          }

          // The raw stream is recorded as busy before it is wrapped; the closing handler moves it
          // into the write cache.
          m_busyWriteStream = storageStream;
          storageStream = new TransientStream( storageStream );

          // Iterates over a copy because UpdateEmptyItems removes entries from m_emptyItems while
          // it runs. Pending empty items are written first, so the new item's offset comes after
          // them.
          List<StorageItem> emptyItems = new List<StorageItem>( m_emptyItems );
          offset = this.UpdateEmptyItems( emptyItems, storageStream, offset );

          item.Location.Clear();
          item.Location.Offset = offset;
          // The item stays out of m_items while it is being written; the closing handler adds it
          // once the data and footer sizes are known.
          item.Location.HeaderSize = item.WriteHeader( storageStream );

          storageStream = this.OnPreparingWriteStream( storageStream );

          NotifyStream notifyStream =
            new NotifyStream( storageStream, item )
            {
              Transient = true
            };
          notifyStream.WritingToStream += NotifyStream_WritingToStream;
          notifyStream.ClosingStream += ( sender, e ) => NotifyStream_ClosingWriteStream( sender, ( NotifyStreamArgs )e );

          // An extra handler reference is held for as long as the write stream is open and is
          // released in NotifyStream_ClosingWriteStream. The reference taken at the top of the
          // method is released in the finally block.
          Handler.AddReference();

          return notifyStream;
        }

        return storageStream;
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Opens the current file for appending. It returns null when an existing non-empty file needs
    /// an ending header but its stream cannot seek. An empty or missing file is created inside a
    /// batch update. When the file sits inside a host file, sharing is None from the start;
    /// otherwise Read is tried first and None after it.
    /// </summary>
    public Stream OpenWriteStorageFile()
    {
      Stream storageStream = null;

      FileSystemEvents events = FileSystemEvents.Empty;
      FileShare share;
      FileOptions options = FileOptions.RandomAccess;

      if( m_storageFile.Exists && ( m_storageFile.Size != 0 ) )
      {
        storageStream = m_storageFile.OpenWrite( events, null, false, FileShare.Read, options );
        if( this.HasEndingHeader && !storageStream.CanSeek )
        {
          storageStream.Close();
          storageStream = null;
        }
      }
      else
      {
        using( new AutoBatchUpdate( m_storageBatch ) )
        {
          if( !m_storageFile.Exists )
          {
            this.OnCreatingStorageFile();
            m_storageFile.Create();
          }

          share = ( m_storageFile.HostFile == null )
            ? ( FileShare.Read )
            : ( FileShare.None );

          try
          {
            storageStream = m_storageFile.OpenWrite( events, null, true, share, options );
          }
          catch
          {
            if( share == FileShare.None )
              throw;

            storageStream = m_storageFile.OpenWrite( events, null, true, FileShare.None, options );
          }
          finally
          {
            if( storageStream == null )
            {
              try
              {
                m_storageFile.Delete();
              }
              catch
              {
                /*
                 * The file may still be locked by the current process, in which case
                 * deleting it fails and is ignored.
                 * This try..catch block also prevents leaving empty useless zip files 
                 * on disk if the process fails to open an update stream successfully.
                 */
              }
            }
          }
        } //using
      }

      return storageStream;
    }

    /// <summary>
    /// Commits pending changes. The first choice is patching the existing file in place. When that
    /// is not possible, all items are rewritten into a commit file. Complete is called on the
    /// stream either way. The finally block closes the stream and resets the update flags, so a
    /// failed commit still starts over with in-place updating allowed.
    /// </summary>
    public virtual void Update( FileSystemEventsSession session )
    {
      CommitFile commitFile = null;
      Stream updateStream = null;
      FileSystemEvents events = FileSystemEvents.Empty;
      FileShare share = FileShare.None;
      FileOptions options = FileOptions.RandomAccess;

      try
      {
        if( m_canUpdateInPlace )
        {
          //Try to update in place
          bool needUpdate = ( m_slaveStorages.Count > 0 );
          bool needUpdateInPlace = false;

          foreach( StorageItem item in m_items.Values )
          {
            if( item.State == StorageItemState.NeedUpdate )
            {
              needUpdate = true;
              if( item.Location.TotalSize > 0 )
              {
                needUpdateInPlace = true;
                break;
              }
            }
          }

          needUpdate = this.OnUpdateIsUpdateNeeded( session, needUpdate, ref needUpdateInPlace );

          // Nothing changed: finalize any cached write stream and stop.
          if( !needUpdate )
          {
            this.CloseCachedStreams( true );
            return;
          }

          if( m_cachedWriteStream != null )
          {
            updateStream = m_cachedWriteStream;
            m_cachedWriteStream = null;
          }
          else
          {
            long fileSize = 0;
            if( m_storageFile.Exists )
            {
              fileSize = m_storageFile.Size;

              try
              {
                updateStream = m_storageFile.OpenWrite( events, null, false, share, options );
              }
              catch
              {
                updateStream = null;
              }
            }
            else
            {
              this.OnCreatingStorageFile();
              updateStream = m_storageFile.CreateWrite( events, null, share, options );
            }

            if( updateStream != null )
            {
              updateStream = this.OnStorageFileOpened( session, updateStream, true );
              updateStream = this.OnUpdateStreamOpened( session, updateStream, null );
            }

            // A non-seekable stream can only append. It is unusable when the file size is reported
            // as -1, or when a non-empty file carries an ending header. Otherwise it is wrapped so
            // that positions start at the current file size, for example 4096 for a 4096-byte
            // file.
            if( ( updateStream != null ) && ( updateStream.CanSeek == false ) )
            {
              if( ( fileSize == -1 ) || ( ( fileSize > 0 ) && this.HasEndingHeader ) )
              {
                updateStream.Close();
                updateStream = null;
              }
              else
              {
                //This will handle the length of the file when the writing is not exactly
                //on the end of the stream.
                updateStream = new PositionedStream( updateStream, fileSize );
              }
            }
          }

          // Patching existing items needs seeking, so a stream that can only append is dropped,
          // and the commit-file path below is taken.
          if( ( updateStream != null ) && ( updateStream.CanSeek == false ) )
          {
            if( needUpdateInPlace )
            {
              updateStream.Close();
              updateStream = null;
            }
          }
        }

        if( updateStream == null )
        {
          this.CloseCachedStreams( session, true );

          bool wasSplitOrSpanned = this.IsSplitOrSpanned;
          bool wasSplittingOrSpanning = this.IsSplittingOrSpanning;

          // The flags are captured before the commit file is created. A split or spanned commit
          // starts at the first updated item's disk, or disk 0.
          m_storageFile = this.OnUpdateCreatingCommitFile( session, m_storageFile, this.Handler.TempFolder );

          if( !wasSplittingOrSpanning && !wasSplitOrSpanned )
          {
            commitFile = Handler.CreateNewCommitFile( m_storageFile, this.Handler.TempFolder );
          }
          else
          {
            uint firstStorageDiskNumber =
              ( m_firstUpdatedItem != null )
              ? ( m_firstUpdatedItem.Location.DiskNumber )
              : ( 0 );

            commitFile = Handler.CreateNewCommitFile( session, this, firstStorageDiskNumber, this.Handler.TempFolder );
          }

          updateStream = commitFile.OpenWrite( events, null, true, share, options );
          updateStream = this.OnUpdateStreamOpened( session, updateStream, commitFile );

          if( updateStream.CanSeek == false )
          {
            updateStream = new PositionedStream( updateStream );
          }

          // Rewrites this storage's items, then its prefix and slave storages' items, into the
          // commit file.
          MoveItems( session, updateStream, this );
        }
        else
        {
          if( !updateStream.CanSeek && ( updateStream is PositionedStream == false ) )
          {
            updateStream = new PositionedStream( updateStream );
          }

          UpdateItems( session, updateStream );
        }

        this.Complete( session, updateStream );
      }
      finally
      {
        if( updateStream != null )
        {
          updateStream.Close();
        }

        m_requiresUpdate = false;
        m_canUpdateInPlace = true;
        m_firstUpdatedItem = null;
      }
    }


    /// <summary>
    /// Closes the cached read stream of this storage and of its slave storages. The cached write
    /// stream is left alone, and prefix storages are not visited.
    /// </summary>
    public void FinalRelease()
    {
      if( m_cachedReadStream != null )
      {
        m_cachedReadStream.Close();
        m_cachedReadStream = null;
      }

      foreach( Storage slave in m_slaveStorages )
      {
        slave.FinalRelease();
      }
    }

    /// <summary>
    /// Empties both queues, cleaning prefix storages before slave storages. Each one is cleaned
    /// recursively and its file deleted, so no temporary files are left behind.
    /// </summary>
    public void CleanUpSlaveStorages()
    {
      while( m_prefixStorages.Count > 0 )
      {
        Storage slave = m_prefixStorages.Dequeue();
        this.CleanUpSlaveStorage( slave );
      }

      while( m_slaveStorages.Count > 0 )
      {
        Storage slave = m_slaveStorages.Dequeue();
        this.CleanUpSlaveStorage( slave );
      }
    }

    private void CleanUpSlaveStorage( Storage slave )
    {
      slave.CleanUpSlaveStorages();
      slave.CloseCachedStreams( false );

      if( slave.m_storageFile.Exists )
      {
        slave.m_storageFile.Delete();
      }
    }

    /// <summary>
    /// Takes over the new disk's file and number. The cached read stream belongs to the previous
    /// file, so it is closed.
    /// </summary>
    public virtual void DiskChanged( bool writing, uint diskNumber, AbstractFile storageFile )
    {
      m_storageFile = storageFile;
      m_currentDisk = diskNumber;
      this.CloseCachedReadStreams();
    }

    /// <summary>
    /// Prefix items go to a prefix storage, all others to a slave storage.
    /// </summary>
    public Storage FindSlaveStorage( StorageItem item )
    {
      return item.IsPrefixItem ? this.FindPrefixStorage() : this.FindSlaveStorage();
    }

    public void BeginUpdate( FileSystemEvents events, object userData )
    {
      if( m_storageBatch != null )
        m_storageBatch.BeginUpdate( events, userData );
    }

    public void BeginUpdate()
    {
      if( m_storageBatch != null )
        m_storageBatch.BeginUpdate();
    }

    public void EndUpdate( FileSystemEvents events, object userData )
    {
      if( m_storageBatch != null )
        m_storageBatch.EndUpdate( events, userData );
    }

    public void EndUpdate()
    {
      if( m_storageBatch != null )
        m_storageBatch.EndUpdate();
    }


    /// <summary>
    /// Subclasses return true when the format ends with a trailer. Appending to a non-seekable
    /// stream is then refused, because the trailer cannot be rewritten there.
    /// </summary>
    protected virtual bool HasEndingHeader
    {
      get
      {
        return false;
      }
    }

    protected AbstractFile StorageFile
    {
      get
      {
        return m_storageFile;
      }
    }

    /// <summary>
    /// Places the item at the end with zero size and also queues it as an empty item. Adding a
    /// location equal to an existing key throws ArgumentException from SortedList.
    /// </summary>
    protected virtual void AddItem( StorageItem item )
    {
      Handler.AddReference();
      try
      {
        item.Location.Clear();
        item.Location.DiskNumber = this.NextDisk;
        item.Location.Offset = this.NextOffset;
        item.Location.Storage = this;

        m_items.Add( item.Location, item );
        m_emptyItems.Add( item );
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Takes the item out of both lists. If it occupied bytes, a discarded placeholder takes its
    /// place so the gap is still accounted for, and in-place updating is turned off. The item ends
    /// up unassigned, with no storage.
    /// </summary>
    protected virtual void RemoveItem( StorageItem item )
    {
      Handler.AddReference();
      try
      {
        StorageKey location = item.Location;

        m_items.Remove( location );
        m_emptyItems.Remove( item );

        if( location.TotalSize > 0 )
        {
          DiscardedStorageItem discardedItem = new DiscardedStorageItem( item );
          m_items.Add( discardedItem.Location, discardedItem );
          m_canUpdateInPlace = false;
        }

        item.State = StorageItemState.Unassigned;
        location.Storage = null;
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    protected virtual ReadItemsSession CreateReadItemsSession( FileSystemEventsSession session, Stream source )
    {
      return null;
    }

    /// <summary>
    /// Reads one header at the source's current position. A header size of 0 marks the end of the
    /// items; it sets endOfStorage and yields no item.
    /// </summary>
    protected virtual StorageItem ReadItem(
      FileSystemEventsSession session,
      ReadItemsSession readItemsSession,
      Stream source,
      ISpannedStream spannedStream,
      ref bool endOfStorage )
    {
      StorageItem item = this.CreateItem();
      item.Location.Offset = source.Position;

      item.Location.HeaderSize = item.ReadHeader( readItemsSession, source );
      if( item.Location.HeaderSize == 0 )
      {
        endOfStorage = true;
        return null;
      }

      return item;
    }

    /// <summary>
    /// Uses an empty event session, so completing the stream raises no outside events.
    /// </summary>
    protected virtual void CloseCachedStreams( bool complete )
    {
      FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( null, null );
      this.CloseCachedStreams( session, complete );
    }

    /// <summary>
    /// Only the cached write stream is handled here, under the handler lock. With complete,
    /// Complete runs on it before it is closed. The close happens even when Complete throws.
    /// </summary>
    protected virtual void CloseCachedStreams( FileSystemEventsSession session, bool complete )
    {
      using( this.Handler.AcquireLockToken() )
      {
        if( m_cachedWriteStream != null )
        {
          try
          {
            if( complete )
            {
              this.Complete( session, m_cachedWriteStream );
            }
          }
          finally
          {
            m_cachedWriteStream.Close();
            m_cachedWriteStream = null;
          }
        }
      }
    }

    protected virtual void CloseCachedReadStreams()
    {
      using( this.Handler.AcquireLockToken() )
      {
        if( m_cachedReadStream != null )
        {
          m_cachedReadStream.Close();
          m_cachedReadStream = null;
        }
      }
    }

    /// <summary>
    /// Hook that runs on the update stream, or on a cached write stream being completed, after all
    /// items are written. The base class writes nothing.
    /// </summary>
    protected virtual void Complete( FileSystemEventsSession session, Stream stream )
    {
    }

    /// <summary>
    /// Writes each NeedUpdate item as header, empty data and footer, one after another from the
    /// given offset, and returns the offset after the last one. Each item is removed and added back
    /// because its key changes. Discarded items are dropped without taking space, and any other
    /// state throws. For example, starting at 420 with a 30-byte header, 0 data bytes and a 16-byte
    /// footer gives 466.
    /// </summary>
    protected virtual long UpdateEmptyItems( IEnumerable<StorageItem> emptyItems, Stream destStream, long offset )
    {
      foreach( StorageItem emptyItem in emptyItems )
      {
        StorageKey key = emptyItem.Location;
        m_items.Remove( key );
        m_emptyItems.Remove( emptyItem );

        if( emptyItem.State == StorageItemState.NeedUpdate )
        {
          key.Offset = offset;

          key.HeaderSize = emptyItem.WriteHeader( destStream );
          key.DataSize = emptyItem.WriteEmptyData( destStream );
          key.FooterSize = emptyItem.WriteFooter( destStream );

          offset += checked( key.TotalSize );

          m_items.Add( key, emptyItem );
        }
        else if( emptyItem.State != StorageItemState.Discarded )
        {
          throw new FileSystemInternalException( "Unexpected item state: '" + emptyItem.State.ToString() + "'." );
        }

        //Else... the key has been cleared and DO NOT change position anymore
      }

      return offset;
    }

    /// <summary>
    /// Patches the file in place. Each changed item that already has bytes gets its header and
    /// footer rewritten at their old offsets and sizes, with its data skipped. Items with no bytes
    /// and discarded items are collected and then written, or dropped, at the end of the file,
    /// after which slave storages' items are appended.
    /// </summary>
    protected virtual void UpdateItems( FileSystemEventsSession session, Stream destStream )
    {
      System.Collections.Generic.IList<StorageItem> emptyItems = new List<StorageItem>();
      long offset = 0;
      m_emptyItems.Clear();

      foreach( StorageItem item in m_items.Values )
      {
        if( item.State == StorageItemState.NeedUpdate )
        {
          if( item.Location.TotalSize == 0 )
          {
            emptyItems.Add( item );
          }
          else
          {
            if( session != null )
              this.OnPrepartingItemUpdate( session, item, checked( item.Location.HeaderSize + item.Location.FooterSize ), destStream );

            // Changed items may sit on other disks, so the disk is switched before seeking to the
            // item's offset.
            if( this.CurrentDiskNumber != item.Location.DiskNumber )
            {
              this.ChangeDisk( session, item.Location.DiskNumber, DiskRequiredReason.Updating );
            }

            destStream.Seek( item.Location.Offset, SeekOrigin.Begin );
            item.WriteHeader( destStream, item.Location.HeaderSize );
            if( session != null )
              this.OnUpdatingItem( session, item, item.Location.HeaderSize );

            if( item.Location.FooterSize > 0 )
            {
              destStream.Seek( item.Location.DataSize, SeekOrigin.Current );
              item.WriteFooter( destStream, item.Location.FooterSize );
              if( session != null )
                this.OnUpdatingItem( session, item, item.Location.FooterSize );
            }

            //You have to be sure all calls to destStream (position, seek) are completed
            //before calling this event.
            if( session != null )
              this.OnItemUpdated( session, item, destStream );
          }
        }
        else if( item.State == StorageItemState.Discarded )
        {
          emptyItems.Add( item );
        }

        // Tracks the end of the last item that has bytes. For example, an item at 300 with a total
        // size of 120 leaves the offset at 420, where the empty items are written.
        if( item.Location.TotalSize > 0 )
        {
          offset = checked( item.Location.Offset + item.Location.TotalSize );
        }
      }


      if( offset > 0 )
      {
        if( destStream.CanSeek )
        {
          destStream.Seek( offset, SeekOrigin.Begin );
        }
        else if( destStream.Position != offset )
        {
          throw new FileSystemInternalException( "A non-seekable stream was used to update an archive in-place." );
        }
      }

      offset = this.UpdateEmptyItems( emptyItems, destStream, offset );
      this.MoveSlaveStorages( session, destStream, this );
    }

    /// <summary>
    /// Rewrites this storage's items into destStream and registers them with destStorage. The
    /// existing items are snapshotted and this storage's list is cleared first. Prefix storages are
    /// moved first, and slave storages after the storage's own items. The source file is opened
    /// only when bytes actually need copying, and it is closed when the method leaves.
    /// </summary>
    protected virtual void MoveItems( FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      Stream sourceStream = null;
      try
      {
        SortedList<StorageKey, StorageItem> sourceItems = new SortedList<StorageKey, StorageItem>( m_items, mg_keyComparer );
        m_items.Clear();

        MovePrefixStorages( session, destStream, destStorage );

        StorageKey firstUsedLocation = null;
        if( m_firstUpdatedItem != null )
          firstUsedLocation = m_firstUpdatedItem.Location;

        uint firstStorageDiskNumber =
          ( firstUsedLocation != null )
          ? ( firstUsedLocation.DiskNumber )
          : ( 0 );

        if( ( this.HaveCurrentDiskNumber ) && ( this.CurrentDiskNumber != firstStorageDiskNumber ) )
        {
          this.ChangeDisk( session, firstStorageDiskNumber, DiskRequiredReason.MovingExistingItems );
        }

        ISpannedStream sourceDistributor = null;
        ISpannedStream destDistributor = null;
        destDistributor = PassThroughStream.Find<ISpannedStream>( destStream );

        long offset = 0;
        long nextOffset = 0;
        uint diskNumber = 0;
        long currentDiskSize = 0;

        if( firstUsedLocation != null )
        {
          nextOffset = firstUsedLocation.Offset;
        }

        IList<StorageItem> itemValues = sourceItems.Values;
        int i = 0;
        int count = itemValues.Count;

        // Items located before the first updated item keep their locations and are only
        // re-registered in the destination; no bytes are copied for them.
        if( firstUsedLocation != null )
        {
          while( i < count )
          {
            StorageItem item = itemValues[ i ];

            if( !( item.Location < firstUsedLocation ) )
            {
              break;
            }

            if( session != null )
            {
              long itemSize = item.Location.TotalSize;
              this.OnPreparingItemMove( session, item, itemSize, destStream );
              this.OnMovingItem( session, itemSize );
            }

            item.Location.Storage = destStorage;

            try
            {
              destStorage.m_items.Add( item.Location, item );
            }
            catch( ArgumentException ex )
            {
              throw BuildAddItemException( "FirstUpdatedLocation loop.", ex, destStorage, item );
            }

            i++;
          }
        }


        byte[] buffer = new byte[ AbstractFile.DefaultStreamBufferSize ];
        StreamCopy.OnBytesWritten callback = null;
        if( session != null )
        {
          callback = ( long bytesWritten )
              =>
              {
                this.OnMovingItem( session, bytesWritten );
              };
        }

        for( ; i < count; i++ )
        {
          StorageItem item = itemValues[ i ];

          bool requiresUpdateOnMove = item.RequiresUpdateOnMove;
          // Consecutive up-to-date items form one run and are copied in a single block. nextOffset
          // is the run's length so far, currentDiskSize is where the run starts in the source, and
          // offset is where it starts in the destination. Example: A at 0 with size 100 and B at
          // 100 with size 50 get offsets 0 and 100, and nextOffset becomes 150. If C at 150 is
          // then discarded, the 150 bytes are copied and C is skipped. If D at 180 with size 20
          // follows, it becomes 150 and its 20 bytes are copied after the loop from source offset
          // 180.
          if( ( item.State == StorageItemState.UpToDate ) && ( requiresUpdateOnMove == false ) )
          {
            if( session != null )
              this.OnPreparingItemMove( session, item, 0, destStream );

            if( nextOffset == 0 )
            {
              currentDiskSize = item.Location.Offset;
              diskNumber = item.Location.DiskNumber;
              offset = destStream.Position;
            }

            item.Location.Offset = checked( offset + nextOffset );
            item.Location.Storage = destStorage;
            try
            {
              destStorage.m_items.Add( item.Location, item );
            }
            catch( ArgumentException ex )
            {
              throw BuildAddItemException( "Main loop, UpToDate section.", ex, destStorage, item );
            }

            nextOffset = checked( nextOffset + item.Location.TotalSize );

            if( session != null )
              this.OnItemMoved( session, item, destStream );
          }
          else
          {
            // Any other item ends the current run. NeedUpdate items, and up-to-date items that
            // must change when moved, are rewritten. Discarded items only flush the run, so their
            // bytes are left out.
            bool needStreamUpdate = item.State == StorageItemState.NeedUpdate
              || ( ( item.State == StorageItemState.UpToDate ) && requiresUpdateOnMove );

            if( sourceStream == null )
            {
              //Open the source stream if this it the first time the stream needs to be open
              if( needStreamUpdate || ( nextOffset > 0 ) )
              {
                sourceStream = OnMoveItemsOpenSourceStream( session, out sourceDistributor );
              }
            }

            if( session != null )
            {
              long itemSize = nextOffset;
              if( needStreamUpdate )
              {
                itemSize = checked( itemSize +
                  ( item.CurrentHeaderSize + item.CurrentFooterSize + item.Location.DataSize ) );
              }

              this.OnPreparingItemMove( session, item, itemSize, destStream );
            }

            // Copies the pending run from its start, on the run's disk, before anything else is
            // written for this item.
            if( nextOffset != 0 )
            {
              if( diskNumber != this.CurrentDiskNumber )
              {
                if( sourceDistributor == null )
                  throw new ArgumentException( "Source stream must contain a ISpannedStream somewhere in the stream stack." );
                sourceDistributor.ChangeDisk( diskNumber, DiskRequiredReason.Reading );
              }

              if( currentDiskSize != 0 )
                sourceStream.Seek( currentDiskSize, SeekOrigin.Begin );

              StreamCopy.Copy( sourceStream, destStream, nextOffset, buffer, callback );
              nextOffset = 0;
            }

            // The data is copied from the item's old location. An item without data gets empty
            // data instead. Its disk comes from the destination's spanned stream when there is
            // one, otherwise from the destination storage.
            if( needStreamUpdate )
            {
              if( item.Location.DataSize > 0 )
              {
                uint sourceDiskNumber = item.Location.DiskNumber;
                if( sourceDiskNumber != this.CurrentDiskNumber )
                {
                  if( sourceDistributor == null )
                    throw new ArgumentException( "Source stream must contain a ISpannedStream somewhere in the stream stack." );
                  sourceDistributor.ChangeDisk( sourceDiskNumber, DiskRequiredReason.MovingExistingItems );
                }

                this.OnMoveItemsSeekToData( session, sourceStream, item );
              }

              if( destDistributor != null )
                item.Location.DiskNumber = destDistributor.DiskNumber;
              else
                item.Location.DiskNumber = destStorage.CurrentDiskNumber;

              item.Location.Offset = destStream.Position;

              item.Location.HeaderSize = item.WriteHeader( destStream );
              if( session != null )
                this.OnMovingItem( session, item.Location.HeaderSize );

              if( item.Location.DataSize > 0 )
              {
                StreamCopy.Copy( sourceStream, destStream, item.Location.DataSize, buffer, callback );
              }
              else
              {
                item.Location.DataSize = item.WriteEmptyData( destStream );
              }

              item.Location.FooterSize = item.WriteFooter( destStream );
              if( session != null )
                this.OnMovingItem( session, item.Location.FooterSize );

              item.Location.Storage = destStorage;

              try
              {
                destStorage.m_items.Add( item.Location, item );
              }
              catch( ArgumentException ex )
              {
                throw BuildAddItemException( "Main loop, !UpToDate section.", ex, destStorage, item );
              }

              if( session != null )
                this.OnItemMoved( session, item, destStream );
            }
          }
        }

        // A run that is still pending after the last item is copied here, without progress
        // callbacks.
        if( nextOffset != 0 )
        {
          if( sourceStream == null )
          {
            sourceStream = OnMoveItemsOpenSourceStream( session, out sourceDistributor );
          }

          if( diskNumber != this.CurrentDiskNumber )
          {
            if( sourceDistributor == null )
              throw new ArgumentException( "Source stream must contain a ISpannedStream somewhere in the stream stack." );
            sourceDistributor.ChangeDisk( diskNumber, DiskRequiredReason.Updating );
          }

          if( currentDiskSize != 0 )
            sourceStream.Seek( currentDiskSize, SeekOrigin.Begin );

          StreamCopy.Copy( sourceStream, destStream, nextOffset, buffer, null );
        }
      }
      finally
      {
        if( sourceStream != null )
          sourceStream.Close();
      }

      this.MoveSlaveStorages( session, destStream, destStorage );
    }

    /// <summary>
    /// Builds an internal exception that describes the overlap. The nearest item is looked up in
    /// the destination's list, while the index and count in the message come from this storage's
    /// list.
    /// </summary>
    private Exception BuildAddItemException( string section, Exception innerException, Storage destStorage, StorageItem item )
    {
      string message = "Adding an item to storage failed because an existing item overlaps the computed location.";

      StorageItem nearestItem = FindNearestItem( destStorage.m_items, item.Location );

      if( nearestItem != null )
      {
        int index = m_items.IndexOfKey( nearestItem.Location );

        message = string.Format( "{0} {1}\nItem: '{2}'. at {3}. Nearest item is {4}/{5}, '{6}' {{{7}}} at {8}.",
          new object[] { message,
          section,
          item.FullName,
          item.Location,
          index,
          m_items.Count,
          nearestItem.FullName,
          nearestItem.GetType().Name,
          nearestItem.Location
        } );
      }
      else
      {
        message = string.Format( "{0} {1}\nItem: '{2}'. at {3}. Nearest item not found. {4} total.",
          new object[] { message,
          section,
          item.FullName,
          item.Location,
          m_items.Count,
        } );
      }

      return new FileSystemInternalException( message, innerException );
    }

    /// <summary>
    /// Returns the first item whose key compares greater than the location. If there is none, it
    /// returns the last item, and it returns null for an empty list or a null location.
    /// </summary>
    private static StorageItem FindNearestItem( SortedList<StorageKey, StorageItem> items, StorageKey location )
    {
      if( location == null )
        return null;

      StorageItem nearestItem = null;
      foreach( StorageKey key in items.Keys )
      {
        nearestItem = items[ key ];

        if( StorageKeyComparer.Compare( key, location ) > 0 )
          return nearestItem;
      }

      return nearestItem;
    }

    /// <summary>
    /// Opens the current file for reading through OnStorageFileOpened and returns the spanned
    /// stream found in the resulting chain, which MoveItems needs to switch disks. A non-seekable
    /// result is wrapped so it can seek forward.
    /// </summary>
    private Stream OnMoveItemsOpenSourceStream( FileSystemEventsSession session, out ISpannedStream spannedSourceStream )
    {
      FileSystemEvents events = FileSystemEvents.Empty;
      FileOptions options = FileOptions.RandomAccess;

      Stream sourceStream = m_storageFile.OpenRead( events, null, FileShare.Read, options );
      sourceStream = this.OnStorageFileOpened( session, sourceStream, false );

      spannedSourceStream = PassThroughStream.Find<ISpannedStream>( sourceStream );


      if( sourceStream.CanSeek == false )
        sourceStream = new ForwardSeekableStream( sourceStream );

      return sourceStream;
    }

    /// <summary>
    /// Reuses the first queued prefix storage that is idle and can still be updated in place.
    /// Otherwise the handler creates a new one, which is marked as a slave and queued.
    /// </summary>
    protected virtual Storage FindPrefixStorage()
    {
      foreach( Storage slave in m_prefixStorages )
      {
        if( slave.Available && slave.CanUpdateInPlace )
          return slave;
      }

      Storage newSlave = this.Handler.CreateNewPrefixStorage();
      newSlave.m_slave = true;
      m_prefixStorages.Enqueue( newSlave );
      return newSlave;
    }

    protected virtual Storage FindSlaveStorage()
    {
      foreach( Storage slave in m_slaveStorages )
      {
        if( slave.Available && slave.CanUpdateInPlace )
          return slave;
      }

      Storage newSlave = this.Handler.CreateNewStorage();
      newSlave.m_slave = true;
      m_slaveStorages.Enqueue( newSlave );
      return newSlave;
    }

    /// <summary>
    /// Each storage's cached write stream is closed without completing before its items are moved.
    /// </summary>
    protected virtual void MovePrefixStorages( FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      foreach( Storage prefix in m_prefixStorages )
      {
        prefix.CloseCachedStreams( false );

        prefix.MoveItems( session, destStream, destStorage );
      }
    }

    protected virtual void MoveSlaveStorages( FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      foreach( Storage slave in m_slaveStorages )
      {
        slave.CloseCachedStreams( false );

        slave.MoveItems( session, destStream, destStorage );
      }
    }

    protected virtual Stream OnReadStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return stream;
    }

    protected virtual Stream OnPreparingReadStream( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return stream;
    }

    /// <summary>
    /// Subclasses can set the flag to force or skip the disk change OpenWrite performs before
    /// opening the file.
    /// </summary>
    protected virtual void OnDeterminingStorageFileForWriting(FileSystemEventsSession session, StorageItem item, ref bool needsUpdatingEvent )
    {
    }

    protected virtual AbstractFile OnOpenWriteOpeningStorageFile( FileSystemEventsSession session, StorageItem item, AbstractFile storageFile, object context )
    {
      return storageFile;
    }

    /// <summary>
    /// Every opened storage file goes through the handler, which wraps it in its storage stream.
    /// Opening for writing while the disk is unknown fixes it to disk 0.
    /// </summary>
    protected virtual Stream OnStorageFileOpened( FileSystemEventsSession session, Stream stream, bool writing )
    {
      if( writing && m_currentDisk == Storage.UnknownDiskNumberIndicator )
        m_currentDisk = 0;

      stream = this.Handler.CreateNewStorageStream( session, this, stream, writing );

      return stream;
    }

    protected virtual Stream OnClosingReadStream( NotifyStream notifyStream, Stream stream )
    {
      return stream;
    }

    protected virtual void OnCreatingStorageFile()
    {
    }

    protected virtual Stream OnPreparingWriteStream( Stream stream )
    {
      return stream;
    }

    protected virtual void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
    {
    }

    protected virtual void OnClosingWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
    }

    protected virtual void OnClosingUpToDateWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
    }

    /// <summary>
    /// Subclasses can force or cancel an update and adjust whether items must be patched in place.
    /// The base class returns the computed decision unchanged.
    /// </summary>
    protected virtual bool OnUpdateIsUpdateNeeded( FileSystemEventsSession session, bool needUpdate, ref bool needUpdateInPlace )
    {
      return needUpdate;
    }

    protected virtual AbstractFile OnUpdateCreatingCommitFile(
      FileSystemEventsSession session,
      AbstractFile matchingFile,
      AbstractFolder alternateWorkingFolder )
    {
      return matchingFile;
    }

    protected virtual Stream OnUpdateStreamOpened( FileSystemEventsSession session, Stream stream, CommitFile commitFile )
    {
      return stream;
    }

    /// <summary>
    /// Positions the source at the item's data, right after its header on disk.
    /// </summary>
    protected virtual long OnMoveItemsSeekToData( FileSystemEventsSession session, Stream sourceStream, StorageItem item )
    {
      return sourceStream.Seek( checked( item.Location.Offset + item.Location.HeaderSize ), SeekOrigin.Begin );
    }

    protected virtual void OnPreparingItemMove( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
    }

    protected virtual void OnMovingItem( FileSystemEventsSession session, long bytesWritten )
    {
    }

    protected virtual void OnItemMoved( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
    }

    protected virtual void OnPrepartingItemUpdate( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
    }

    protected virtual void OnUpdatingItem( FileSystemEventsSession session, StorageItem item, long bytesWritten )
    {
    }

    protected virtual void OnItemUpdated( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
    }

    protected virtual void OnItemRead( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream, StorageItem item )
    {
    }


    /// <summary>
    /// Precondition: count is at least 1, which NextOffset guarantees. The result is the end of the
    /// last item in key order, computed with overflow checking.
    /// </summary>
    protected virtual long OnGetNextOffset( IList<StorageItem> items, int count )
    {
      checked
      {
        StorageItem lastItem = items[ count - 1 ];
        return lastItem.Location.Offset + lastItem.Location.TotalSize;
      }
    }

    /// <summary>
    /// Closes cached streams without completing them, then lets DoChangeDisk pick the file,
    /// starting from the handler's main file. The disk number and file it returns become current.
    /// AllowStreams runs even when the change fails, but it does nothing here.
    /// </summary>
    public void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason )
    {
      PreventStreams( session );
      try
      {
        AbstractFile file = this.Handler.MainFile;
        DoChangeDisk( session, ref diskNumber, reason, ref file );
        m_currentDisk = diskNumber;
        m_storageFile = file;
      }
      finally
      {
        AllowStreams();
      }
    }

    public virtual void DoChangeDisk( FileSystemEventsSession session, ref uint diskNumber, DiskRequiredReason reason, ref AbstractFile storageFile )
    {
      throw new InvalidOperationException(
        "Base implementation of Storage.ChangeDiskCore() has been called" );
    }

    protected void SetCurrentDiskNumber( uint value )
    {
      m_currentDisk = value;
    }

    public void PreventStreams( FileSystemEventsSession session )
    {
      CloseCachedStreams( session, false );
      CloseCachedReadStreams();
    }

    public void AllowStreams()
    {
    }



    /// <summary>
    /// Disk of the last item in key order, or 0 when there are no items.
    /// </summary>
    protected virtual uint NextDisk
    {
      get
      {
        IList<StorageItem> values = m_items.Values;
        int count = values.Count;
        if( count == 0 )
          return 0;

        return values[ count - 1 ].Location.DiskNumber;
      }
    }

    private long NextOffset
    {
      get
      {
        IList<StorageItem> values = m_items.Values;
        int count = values.Count;

        if( count == 0 )
          return 0;

        return OnGetNextOffset( values, count );
      }
    }

    /// <summary>
    /// Called when a read stream from OpenRead closes. The storage stream is kept for reuse if the
    /// cache is empty and the archive is neither split nor spanned. Otherwise it is closed. The
    /// busy count drops under the lock, and the reference taken by OpenRead is released even if
    /// closing fails.
    /// </summary>
    private void NotifyStream_ClosingReadStream( object sender, NotifyStreamArgs args )
    {
      Stream storageStream = args.UserData as Stream;

      storageStream = this.OnClosingReadStream( sender as NotifyStream, storageStream );

      try
      {
        using( Handler.AcquireLockToken() )
        {
          if( m_cachedReadStream == null
            && ( this.IsSplitOrSpanned == false ) && ( this.IsSplittingOrSpanning == false ) )
          {
            m_cachedReadStream = storageStream;
            storageStream = null;
          }
          else
          {
            storageStream.Close();

            // A read that went on to the next disks holds that disk's file.
            ( PassThroughStream.Find<ISpannedStream>( ( ( NotifyStream )sender ).InnerStream ) as Stream )?.Close();
          }

          m_busyReadStreams--;
        }
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    private void NotifyStream_WritingToStream( object sender, DataNotifyStreamArgs args )
    {
      this.OnWritingToStream( sender as NotifyStream, args );
    }

    /// <summary>
    /// Called when an item write stream closes. The data size is the distance from the end of the
    /// header to the current position. For example, an item at 1000 with a 40-byte header, closed
    /// at position 1540, has 500 bytes of data. The footer is then written and the item added to
    /// the list. The raw stream always moves to the write cache, and the extra handler reference is
    /// released.
    /// </summary>
    private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args )
    {
      try
      {
        NotifyStream notifyStream = sender as NotifyStream;
        Stream destStream = notifyStream.InnerStream;
        try
        {
          StorageItem item = args.UserData as StorageItem;
          StorageKey location = item.Location;

          location.DataSize = checked( destStream.Position - location.Offset - location.HeaderSize );

          this.OnClosingWriteStream( notifyStream, destStream, item );

          location.FooterSize = item.WriteFooter( destStream );
          location.Storage = this;

          m_items.Add( location, item );

          this.OnClosingUpToDateWriteStream( notifyStream, destStream, item );
        }
        finally
        {
          destStream.Close();

          m_cachedWriteStream = m_busyWriteStream;
          m_busyWriteStream = null;
        }
      }
      finally
      {
        Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// The explicit ISpannedStorage members forward to the matching members of this storage, so
    /// spanned streams see the same disk state and open files the same way.
    /// </summary>
    AbstractFile ISpannedStorage.StorageFile
    {
      get { return this.StorageFile; }
    }

    ulong ISpannedStorage.SplitSize
    {
      get { return this.SplitSize; }
    }

    bool ISpannedStorage.AllowSpanning
    {
      get { return this.AllowSpanning; }
    }

    uint ISpannedStorage.CurrentDiskNumber
    {
      get { return this.CurrentDiskNumber; }
    }

    bool ISpannedStorage.IsOnLastDisk
    {
      get { return this.IsOnLastDisk; }
    }

    bool ISpannedStorage.HaveCurrentDiskNumber
    {
      get { return this.HaveCurrentDiskNumber; }
    }

    uint ISpannedStorage.LastDiskNumber
    {
      get { return this.LastDiskNumber; }
    }

    bool ISpannedStorage.HaveLastDiskNumber
    {
      get { return this.HaveLastDiskNumber; }
    }

    void ISpannedStorage.ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason )
    {
      this.ChangeDisk( session, diskNumber, reason );
    }

    Stream ISpannedStorage.OpenStorageFileForWriting()
    {
      return this.OpenWriteStorageFile();
    }

    Stream ISpannedStorage.OpenStorageFileForReading()
    {
      return this.OnOpenReadOpenStorageFile();
    }
  }
}
