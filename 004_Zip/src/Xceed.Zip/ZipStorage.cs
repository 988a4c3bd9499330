/*
 * Reads and writes a zip archive through the generic Storage machinery. Reading starts at the end
 * header, which gives the disk numbers, the central directory offset and the entry count. ReadItem
 * is then called once for each central header. Afterwards, sizes are inferred backwards from where
 * each following item starts, and any bytes found before the earliest local header become a
 * self-extractor prefix item. ZipReadItemsSession carries the reader, the counters and the
 * earliest-header position between DoReadItems and ReadItem. On writing, each item's header state
 * is settled when its stream closes, and update and move progress is forwarded to
 * ZipEventsSession.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Paths;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

using Path = Xceed.Utils.Paths.Path;

namespace Xceed.Zip
{
  internal class ZipStorage : Storage
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="handler">The handler for this Storage.</param>
    /// <param name="storageFile">The file or folder where this Zip storage is to be located.</param>
    public ZipStorage( ZipHandler handler, AbstractFile storageFile )
      : base( handler, storageFile, uint.MaxValue )
    {
    }

    #region Overrided Methods

    /// <summary>
    /// Order matters: the end header must be read first because it sets the header count, the
    /// central directory disk and the offset. Sizes can only be derived after every central header
    /// has been read, and prefix detection needs the earliest local header found during that
    /// reading.
    /// </summary>
    protected override void DoReadItems( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream )
    {
      ZipReadItemsSession zipReadItemsSession = readItemsSession as ZipReadItemsSession;

      if( zipReadItemsSession == null )
        throw new ArgumentException( "source must be of type ZipReadItemsSession" );

      BinaryReader reader = zipReadItemsSession.BinaryReader;

      // zip  = searchEndHeader + searchCentralHeaders + readEachHeader
      // headerOnly = searchEndHeader
      // item = readEachHeader
      ZipHandler zipHandler = this.ZipHandler;

      // We need to read the endHeader, since it contains useful information on how to read the
      // rest of the archive.
      EndHeader endHeader = zipReadItemsSession.EndHeader = zipHandler.ReadEndHeader( reader, source, spannedStream );

      // reset currentDiskNumber from EndHeader info
      this.SetCurrentDiskNumber( endHeader.DiskNumber );

      this.ZipHandler.OnReadingCentralDirectory( this );

      // restore to centralHeaders
      if( endHeader.CentralDiskNumber != spannedStream.DiskNumber )
      {
        // Reading the central directory needs the disk that holds it, which may differ from the
        // disk currently open.
        spannedStream.ChangeDisk( endHeader.CentralDiskNumber, Xceed.Utils.Storage.DiskRequiredReason.Reading );
      }

      try
      {
        // These start at the end header's position. With no entries that position stays the
        // earliest header; with entries the central directory start replaces it below.
        zipReadItemsSession.FirstHeaderDisk = endHeader.DiskNumber;
        zipReadItemsSession.FirstHeaderOffset = endHeader.Offset - 4; // Offset is read past the end header's signature.

        // read the root
        ZipItemHandler rootItemHandler = (ZipItemHandler)zipHandler.GetItem( Path.DirectorySeparatorString, true );

        // At this point, File handlers cannot be created if they don't already exist in the zip.

        ZipEventsSession zipSession = session as ZipEventsSession;

        // The checked multiplication throws OverflowException instead of wrapping if the doubled
        // total does not fit.
        if( zipSession != null )
        {
          // ZipItemHandler reading header + file data + writing file + header 
          // therefore * 2.
          zipSession.InitializeTotalItems( checked( (long)( endHeader.CentralHeadersTotal * 2 ) ) );
        }

        if( endHeader.CentralHeadersTotal > 0 )
        {
          // central header
          zipReadItemsSession.FirstHeaderDisk = endHeader.CentralDiskNumber;
          // The central directory start serves as the initial upper bound. ReadItem lowers it to
          // the earliest local header it meets; for example, local headers at offsets 1200 and 300
          // on disk 0 leave offset 300.
          zipReadItemsSession.FirstHeaderOffset = endHeader.CentralDirectoryOffset;

          // reset the read stream.
          source.Seek( endHeader.CentralDirectoryOffset, SeekOrigin.Begin );

          // Unnamed file entries are later named noname1, noname2 and so on inside this folder.
          // The folder name ends with the archive file's last-write time formatted as a 14-digit
          // timestamp.
          zipReadItemsSession.NonameFolder = Path.DirectorySeparatorString + "noname" + this.StorageFile.LastWriteDateTime.ToString( "yyyyMMddHHmmss" );
          zipReadItemsSession.NonameIndex = 1;
        }

        // read all the items until the NumHeadersRead >= CentralHeadersTotal.
        base.DoReadItems( session, readItemsSession, source, spannedStream );

        // This must run after base.DoReadItems, because each item's extent is measured up to the
        // item read after it.
        this.CalculateItemsSizes( zipSession, endHeader );

        if( zipSession != null )
        {
          zipSession.OnReadingZipItemCompletion();
        }

        // In the case of sfx zips, the prefix is always before the first localHeader.
        //
        // In the case of scattered zips, this would not work since it is always within
        // the first localHeader in the first disk.

        // If the header is scattered (ie only part of it is in the first disk !), then
        // there is no default prefix here !
        if( zipReadItemsSession.FirstHeaderDisk > 0 || zipReadItemsSession.FirstHeaderOffset > 0 )
        {
          // A prefix is built only when the earliest local header is at neither offset 0 nor
          // offset 4 of disk 0. For example, a first local header at offset 5120 on disk 0 of a
          // single-disk archive gives a 5120-byte prefix.
          if( zipReadItemsSession.FirstHeaderDisk != 0 || zipReadItemsSession.FirstHeaderOffset != 4 )
          {
            // Data could be pushed onto the Zip really like an sfx module - but not expected at the end.
            // Make sure an Sfx Prefix is created only for disk #0
            if( endHeader.DiskNumber <= 0 )
            {
              // must create a default prefix !
              source.Seek( 0, SeekOrigin.Begin );

              // The prefix is read from the start of the stream, which was just rewound, up to the
              // first local header offset.
              Sfx.SfxPrefix sfxPrefix = Sfx.SfxPrefix.CreateSfxPrefix( source, zipReadItemsSession.FirstHeaderOffset );

              if( sfxPrefix == null )
                throw new FileSystemInternalException( "Default prefix could not be created." );

              zipHandler.SetSfxPrefix( sfxPrefix );

              StorageItem prefixItem = zipHandler.SfxPrefixStorageItem;
              // The prefix item is marked UpToDate, tied to this storage, and given a header size
              // equal to the prefix length. It is then registered in the session's items under its
              // location.
              prefixItem.State = StorageItemState.UpToDate;

              prefixItem.Location.Storage = this;
              prefixItem.Location.HeaderSize = zipReadItemsSession.FirstHeaderOffset;

              zipReadItemsSession.Items.Add( prefixItem.Location, prefixItem );
            }
          }
        }
      }
      catch( FileSystemIOException ex )
      {
        // Both file-system and framework IO errors are rethrown as ZipIOException with this
        // archive's storage file attached.
        throw new ZipIOException( this.StorageFile, ex );
      }
      catch( System.IO.IOException ex )
      {
        throw new ZipIOException( this.StorageFile, ex );
      }
    }

    /// <summary>
    /// This is an as-cast, so it is null if the handler is not a ZipHandler.
    /// </summary>
    public ZipHandler ZipHandler
    {
      get
      {
        return this.Handler as ZipHandler;
      }
    }

    /// <summary>
    /// A zip archive ends with its end header, which is where DoReadItems begins.
    /// </summary>
    protected override bool HasEndingHeader
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Parses an item's local header, then rewrites the location sizes. HeaderSize is the parsed
    /// size plus the 4 signature bytes. When a data descriptor is present, FooterSize is 12 (CRC
    /// plus 32-bit sizes) or 20 with Zip64 (CRC plus 64-bit sizes).
    /// </summary>
    protected void ReadLocalHeader( Stream readStream, ItemHeader itemHeader )
    {
      readStream.Seek( itemHeader.LocalHeaderOffset, SeekOrigin.Begin );

      byte[] data = new byte[ 4 ];
      // The first 4 bytes at LocalHeaderOffset must equal the local header signature, or the
      // offset from the central header is wrong for this file.
      readStream.Read( data, 0, data.Length );

      // verify if the localHeaderOffset is valid...  
      if( BitConverter.ToInt32( data, 0 ) != ItemHeader.LocalSignature )
        throw new InvalidZipStructureException( "Could not find a local header where one was expected in the zip file.", this.ZipHandler.LastZipFile );

      BinaryReader localReader = new BinaryReader( new TransientStream( readStream ) );
      try
      {
        itemHeader.ReadLocalHeader( localReader, out int localHeaderSize );

        StorageKey location = itemHeader.Location;
        location.HeaderSize = localHeaderSize + 4;
        location.DataSize = itemHeader.CompressedSize;

        if( itemHeader.HasDescriptorHeader )
        {
          if( !itemHeader.HasZip64ExtraHeader )
          {
            location.FooterSize = 12;
          }
          else
          {
            location.FooterSize = 20;
          }
        }
      }
      finally
      {
        localReader.Close();
      }
    }


    /// <summary>
    /// Only items already in the archive (UpToDate) have a local header on disk to skip. For any
    /// other state the base stream is returned unchanged. For UpToDate items the local header is
    /// parsed here, so the location's header, data and footer sizes match what is actually stored
    /// before the data is read.
    /// </summary>
    protected override Stream OnPreparingReadStream( FileSystemEventsSession session, StorageItem item, Stream readStream, object context )
    {
      readStream = base.OnPreparingReadStream( session, item, readStream, context );

      if( item.State != StorageItemState.UpToDate )
        return readStream;

      ItemHeader itemHeader = (ItemHeader)item;

      // must skip local file header data
      readStream.Seek( itemHeader.LocalHeaderOffset, SeekOrigin.Begin );

      byte[] data = new byte[ 4 ];
      readStream.Read( data, 0, data.Length );

      uint magicNumber = BitConverter.ToUInt32( data, 0 );

      if( magicNumber != ItemHeader.LocalSignature )
      {
        throw new InvalidZipStructureException( string.Format( CultureInfo.InvariantCulture, "Could not find a local header where one was expected in the zip file. Expected 0x{0:x8} but got 0x{1:x8}", ItemHeader.LocalSignature, magicNumber ), this.ZipHandler.LastZipFile );
      }

      BinaryReader localReader = new BinaryReader( new TransientStream( readStream ) );
      try
      {
        itemHeader.ReadLocalHeader( localReader, out int localHeaderSize );

        StorageKey location = item.Location;
        location.HeaderSize = localHeaderSize + 4;
        location.DataSize = itemHeader.CompressedSize;

        if( itemHeader.HasDescriptorHeader )
        {
          if( !itemHeader.HasZip64ExtraHeader )
          {
            location.FooterSize = 12;
          }
          else
          {
            location.FooterSize = 20;
          }
        }
      }
      finally
      {
        localReader.Close();
      }

      return readStream;
    }

    /// <summary>
    /// The handler is told on every open. On a write open, only the master storage, not a slave,
    /// lets the handler substitute the stream through OnStorageFileModified.
    /// </summary>
    protected override Stream OnStorageFileOpened( FileSystemEventsSession session, Stream stream, bool writing )
    {
      // Must synchronize with the signature (if there is one) when we start using the file.
      stream = base.OnStorageFileOpened( session, stream, writing );

      ZipHandler zipHandler = this.ZipHandler;

      zipHandler.OnStorageFileOpened( session );

      if( writing )
      {
        if( !this.Slave )
          stream = zipHandler.OnStorageFileModified( session, stream );
      }

      return stream;
    }

    /// <summary>
    /// Every chunk written for an item adds its byte count to that item's compressed size; for
    /// example, writes of 4096 and then 100 bytes add 4196. UserData carries the item's ItemHeader,
    /// and the checked sum throws on overflow.
    /// </summary>
    protected override void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
    {
      ItemHeader item = args.UserData as ItemHeader;
      item.CompressedSizeUnsigned = checked( item.CompressedSizeUnsigned + (ulong)args.Count );
    }

    protected override bool OnUpdateIsUpdateNeeded( FileSystemEventsSession session, bool needUpdate, ref bool needUpdateInPlace )
    {
      needUpdate = base.OnUpdateIsUpdateNeeded( session, needUpdate, ref needUpdateInPlace );

      // An update is also needed when the storage's DoesRequireUpdate flag is set, even if the
      // base found no reason.
      needUpdate = needUpdate || this.DoesRequireUpdate;

      return needUpdate;
    }

    protected override AbstractFile OnUpdateCreatingCommitFile( FileSystemEventsSession session, AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      // leave the storage file location on disk.
      return base.OnUpdateCreatingCommitFile( session, matchingFile, alternateWorkingFolder );
    }

    protected override long OnMoveItemsSeekToData( FileSystemEventsSession session, Stream sourceStream, StorageItem item )
    {
      // A real local header is at least 30 bytes: the signature plus 26 fixed bytes. A smaller
      // HeaderSize, such as the 4-byte placeholder CalculateItemsSizes sets for items whose next
      // neighbour is on another disk, means the true header size must be read from the file.
      if (item.Location.HeaderSize < 26)
      {
        ItemHeader itemHeader = item as ItemHeader;
        long offset = sourceStream.Seek(item.Location.Offset, SeekOrigin.Begin);

        this.ReadLocalHeader(sourceStream, itemHeader);

        // The data starts right after the header; for example, offset 1000 with a 46-byte header
        // gives 1046.
        return offset + item.Location.HeaderSize;
      }
      else
      {
        return base.OnMoveItemsSeekToData(session, sourceStream, item);
      }


    }

    /// <summary>
    /// Flushes the pending headers through the handler using the spanned stream found in the stream
    /// stack. The file is then truncated at the current position.
    /// </summary>
    protected override void Complete( FileSystemEventsSession session, Stream stream )
    {
      // must resync the data in the last disk (if the last disk is incomplete, it will trigger ChangeDisk to get
      // the next disk)
      ISpannedStream spannedStream = PassThroughStream.Find<ISpannedStream>( stream );
      if( spannedStream == null )
        throw new FileSystemInternalException( "stream must contain a ISpannedStream somewhere in the stack" );

      // Flush all items in memory
      ISpannedStorage storage = spannedStream.Storage;

      // A spanned stream that has no storage of its own falls back to this storage.
      if( storage == null )
        storage = this;

      this.ZipHandler.Flush( session, storage, stream, spannedStream );

      // Updated in place, the file may still hold the end of a longer central directory.
      if( stream.CanSeek )
        stream.SetLength( stream.Position );
    }

    /// <summary>
    /// Every item is an ItemHeader, and the casts throughout this class rely on that.
    /// </summary>
    protected override StorageItem CreateItem()
    {
      return new ItemHeader();
    }

    protected override ReadItemsSession CreateReadItemsSession( FileSystemEventsSession session, Stream source )
    {
      ZipReadItemsSession readItemsSession = new ZipReadItemsSession();
      // One BinaryReader over the source is shared by the end-header read and every ReadItem call.
      readItemsSession.BinaryReader = new BinaryReader( source );

      return readItemsSession;
    }

    protected override StorageItem ReadItem( FileSystemEventsSession session, ReadItemsSession readItemsSession, Stream source, ISpannedStream spannedStream, ref bool endOfStorage )
    {
      ZipReadItemsSession zipReadItemsSession = readItemsSession as ZipReadItemsSession;
      if( zipReadItemsSession == null )
        throw new ArgumentException( "readItemsSession must be of type ZipReadItemsSession" );

      // endOfStorage is assigned in both cases. It becomes true, and null is returned, once the
      // count of central headers read reaches the total from the end header.
      if( endOfStorage = ( zipReadItemsSession.NumHeadersRead >= zipReadItemsSession.EndHeader.CentralHeadersTotal ) )
        return null;

      // signature should still be present.
      BinaryReader reader = zipReadItemsSession.BinaryReader;
      ZipEventsSession eventsSession = session as ZipEventsSession;

      // read signature
      byte[] data = reader.ReadBytes( 4 );

      // ReadBytes returns fewer than 4 bytes when the stream ends, which means the central
      // directory is truncated.
      if( data.Length != 4 )
      {
        throw new InvalidZipStructureException( "Could not find a central header where one was expected in the zip file.", this.StorageFile );
      }

      if( BitConverter.ToInt32( data, 0 ) != ItemHeader.CentralSignature )
      {
        throw new InvalidZipStructureException( "Could not find a central header where one was expected in the zip file.", this.StorageFile );
      }

      // all the itemHeader verifications are done in the ReadItem method.
      ItemHeader itemHeader = base.ReadItem( session, readItemsSession, source, spannedStream, ref endOfStorage ) as ItemHeader;

      zipReadItemsSession.NumHeadersRead = checked( zipReadItemsSession.NumHeadersRead + 1 );

      // A file entry with an empty name gets a synthetic name; the second such file becomes
      // NonameFolder plus the separator plus noname2. Folders keep an empty name and are then left
      // out of the earliest-header tracking.
      if( itemHeader.FileName.Length == 0 && !itemHeader.IsFolder )
      {
        int noNameIndex = zipReadItemsSession.NonameIndex;

        itemHeader.FileName = zipReadItemsSession.NonameFolder + Path.DirectorySeparatorString + "noname" + noNameIndex.ToString();
        zipReadItemsSession.NonameIndex = checked( zipReadItemsSession.NonameIndex + 1 );
      }

      if( itemHeader.FileName.Length > 0 )
      {
        // Positions compare by disk first and then by offset. For example, a current earliest at
        // disk 1 offset 0 is replaced by an item at disk 0 offset 200.
        if( zipReadItemsSession.FirstHeaderDisk > itemHeader.LocalHeaderDisk ||
          ( zipReadItemsSession.FirstHeaderDisk == itemHeader.LocalHeaderDisk && zipReadItemsSession.FirstHeaderOffset > itemHeader.LocalHeaderOffset ) )
        {
          zipReadItemsSession.FirstHeaderDisk = itemHeader.LocalHeaderDisk;
          zipReadItemsSession.FirstHeaderOffset = itemHeader.LocalHeaderOffset;
        }
      }

      if( eventsSession != null )
      {
        eventsSession.OnReadingZipItemProgression( this.StorageFile );
      }

      return itemHeader;
    }

    /// <summary>
    /// Runs once an item's data has been written and its compressed size is final. It decides
    /// whether the local header already written is still correct (UpToDate) or must be rewritten
    /// (NeedUpdate).
    /// </summary>
    protected override void OnClosingWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
      base.OnClosingWriteStream( notifyStream, destStream, item );

      ItemHeader itemHeader = item as ItemHeader;

      // item could be null (prefix item).
      if( itemHeader == null )
      {
        item.State = StorageItemState.UpToDate;
        return;
      }

      item.Location.DataSize = itemHeader.CompressedSize;

      if( itemHeader.IsFolder )
        itemHeader.HasDescriptorHeader = false;

      // An item with no data is rewritten as stored, uncompressed and unencrypted, so its local
      // header must be updated. For WinZip AES entries the header size is also marked unknown.
      if( itemHeader.CompressedSize == 0 )
      {
        if( itemHeader.Encrypted && ( itemHeader.EncryptionMethod == EncryptionMethod.WinZipAes ) )
        {
          itemHeader.KnowsHeaderSize = false;
        }

        itemHeader.CompressionMethod = ZipCompressionMethod.Stored;
        itemHeader.CompressionLevel = Compression.CompressionLevel.NoCompression; // size was 0
        itemHeader.Encrypted = false;

        item.State = StorageItemState.NeedUpdate;
      }

      // For Compatible-encrypted items the current key is kept as OriginalEncryptionKey. All other
      // items get the current time as both their modified and accessed time.
      if( itemHeader.Encrypted && ( itemHeader.EncryptionMethod == EncryptionMethod.Compatible ) )
      {
        itemHeader.OriginalEncryptionKey = itemHeader.EncryptionKey;
      }
      else
      {
        itemHeader.LastModifiedDateTime = DateTime.Now;
        itemHeader.LastAccessedDateTime = itemHeader.LastModifiedDateTime;
      }

      // if we cannot seek... the destStream is not an instance of ISpannedStream, possibly.
      if( !itemHeader.HasDescriptorHeader ||
          ( destStream.CanSeek && this.CurrentDiskNumber == itemHeader.LocalHeaderDisk &&
          !( itemHeader.Encrypted && ( itemHeader.EncryptionMethod == EncryptionMethod.Compatible ) ) ) )
      {
        // The local header can be patched in place only when the stream can seek, the stream is
        // still on the item's own disk, and the item is not Compatible-encrypted. Then the
        // descriptor is dropped and the header marked for rewrite. Without a descriptor, the
        // header already written stands.
        if( itemHeader.HasDescriptorHeader )
        {
          itemHeader.HasDescriptorHeader = false;
          item.State = StorageItemState.NeedUpdate; // upToDate LFH is incorrect!
        }
        else
        {
          item.State = StorageItemState.UpToDate;
        }
      }
      else
      {
        // When patching is impossible, the descriptor after the data carries the sizes, so the
        // header already written remains valid.
        itemHeader.HasDescriptorHeader = true;
        item.State = StorageItemState.UpToDate; // because even if unknown size, headers are not incorrect
      }

      // Zip64 need is known only now that the final sizes are set. Adding the extra header changes
      // the local header, so the item needs an update.
      if( !itemHeader.HasZip64ExtraHeader &&
        Zip64ExtraHeader.NeedsZip64LocalExtraHeader( itemHeader ) )
      {
        itemHeader.HasZip64ExtraHeader = true;
        item.State = StorageItemState.NeedUpdate;
      }
    }

    protected override void OnClosingUpToDateWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
      // Items that still need their header rewritten are reported to the storage through
      // RequiresUpdate.
      if( item.State == StorageItemState.NeedUpdate )
      {
        // mark file requires update !
        this.RequiresUpdate( item );
      }
    }

    protected override long OnGetNextOffset( System.Collections.Generic.IList<StorageItem> items, int count )
    {
      return base.OnGetNextOffset( items, count );
    }

    #endregion Overrided Methods

    #region Update abstract Methods

    /// <summary>
    /// Update requests use this storage's LastDiskNumber and SplitNameFormat, while all other
    /// reasons use the handler's PreviousLastDiskNumber and ActiveSplitNameFormat. The reason is
    /// converted by numeric value between the two DiskRequiredReason enums.
    /// </summary>
    public override void DoChangeDisk( FileSystemEventsSession session, ref uint diskNumber, Xceed.Utils.Storage.DiskRequiredReason reason, ref AbstractFile storageFile )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;
      ZipHandler zipHandler = this.ZipHandler;

      if( reason != Xceed.Utils.Storage.DiskRequiredReason.Updating )
      {
        zipHandler.DoChangeDisk( zipSession, this, ref diskNumber, zipHandler.PreviousLastDiskNumber, (DiskRequiredReason)reason, zipHandler.ActiveSplitNameFormat, ref storageFile );
      }
      else
      {
        zipHandler.DoChangeDisk( zipSession, this, ref diskNumber, this.LastDiskNumber, (DiskRequiredReason)reason, zipHandler.SplitNameFormat, ref storageFile );
      }
    }

    /// <summary>
    /// MoveItems and UpdateItems start from the session's current totals, so zeroing them here
    /// keeps earlier totals from being added in. The handler is notified before the completion
    /// event.
    /// </summary>
    public override void Update( FileSystemEventsSession session )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        /* Initialize Processed + Total */
        zipSession.InitializeTotalItems( 0 );
        zipSession.InitializeTotalBytes( 0 );
      }

      base.Update( session );

      this.ZipHandler.OnStorageUpdated( session );

      if( zipSession != null )
      {
        zipSession.OnBuildingZipItemCompletion();
      }
    }

    /// <summary>
    /// The progress totals add every UpToDate or NeedUpdate item of this storage and of each slave.
    /// For example, one item with a 46-byte header, 1000 data bytes and a 16-byte footer adds 1062
    /// bytes and one item.
    /// </summary>
    protected override void MoveItems( FileSystemEventsSession session, Stream destStream, Storage destStorage )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      // Calculate affected totals
      if( zipSession != null )
      {
        long itemCount = zipSession.ZipAllItems.Total;
        long byteCount = zipSession.ZipAllFileBytes.Total;
        ZipStorage.CalculateMoveTotals( this, ref itemCount, ref byteCount );

        foreach( Storage slave in this.Slaves )
        {
          ZipStorage.CalculateMoveTotals( slave, ref itemCount, ref byteCount );
        }

        zipSession.InitializeTotalItems( itemCount );
        zipSession.InitializeTotalBytes( byteCount );
      }

      base.MoveItems( session, destStream, destStorage );
    }

    /// <summary>
    /// Each item's size is reserved as the current byte total before its move starts. Later
    /// progress from OnMovingItem is measured against it, and OnItemMoved reports completion after
    /// the base has finished.
    /// </summary>
    protected override void OnPreparingItemMove( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        // reserve progression for current item data
        zipSession.InitializeCurrentTotalBytes( itemSize );
        zipSession.OnBuildingZipItemProgression( this.StorageFile );
      }

      base.OnPreparingItemMove( session, item, itemSize, destStream );
    }

    protected override void OnMovingItem( FileSystemEventsSession session, long bytesWritten )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        zipSession.OnBuildingZipByteProgression( bytesWritten );
      }

      base.OnMovingItem( session, bytesWritten );
    }

    protected override void OnItemMoved( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
      base.OnItemMoved( session, item, destStream );

      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        zipSession.OnBuildingZipByteCompletion();
      }
    }

    /// <summary>
    /// For this storage only NeedUpdate items count, as header plus footer bytes. Slave storages
    /// are counted with the full move totals.
    /// </summary>
    protected override void UpdateItems( FileSystemEventsSession session, Stream destStream )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      // Calculate affected totals
      if( zipSession != null )
      {
        long itemCount = zipSession.ZipAllItems.Total;
        long byteCount = zipSession.ZipAllFileBytes.Total;
        ZipStorage.CalculateUpdateTotals( this, ref itemCount, ref byteCount );

        foreach( Storage slave in this.Slaves )
        {
          ZipStorage.CalculateMoveTotals( slave, ref itemCount, ref byteCount );
        }

        zipSession.InitializeTotalItems( itemCount );
        zipSession.InitializeTotalBytes( byteCount );
      }

      base.UpdateItems( session, destStream );
    }

    /// <summary>
    /// Progress for an item update follows the same order: reserve the item size, report the bytes
    /// written, then report completion once the base is done.
    /// </summary>
    protected override void OnPrepartingItemUpdate( FileSystemEventsSession session, StorageItem item, long itemSize, Stream destStream )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        // reserve progression for current item data
        zipSession.InitializeCurrentTotalBytes( itemSize );
        zipSession.OnBuildingZipItemProgression( this.StorageFile );
      }

      base.OnPrepartingItemUpdate( session, item, itemSize, destStream );
    }

    protected override void OnUpdatingItem( FileSystemEventsSession session, StorageItem item, long bytesWritten )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        zipSession.OnBuildingZipByteProgression( bytesWritten );
      }

      base.OnUpdatingItem( session, item, bytesWritten );
    }

    protected override void OnItemUpdated( FileSystemEventsSession session, StorageItem item, Stream destStream )
    {
      base.OnItemUpdated( session, item, destStream );

      ZipEventsSession zipSession = session as ZipEventsSession;

      if( zipSession != null )
      {
        zipSession.OnBuildingZipByteCompletion();
      }
    }

    #endregion Update abstract Methods

    #region Update Helper Methods

    /// <summary>
    /// Walks the items from last to first, so each item's extent ends where the item after it
    /// begins, or at the central directory for the last item. This assumes Items follow the
    /// archive's physical order. Example: central directory at 5000, last item at 3000 on the same
    /// disk, DataSize 1900, 16-byte descriptor footer: 2000 - 16 = 1984, HeaderSize 84, DataSize
    /// 1900.
    /// </summary>
    private void CalculateItemsSizes( ZipEventsSession zipSession, EndHeader endHeader )
    {
      uint diskNumber = endHeader.CentralDiskNumber;
      long dataLimit = endHeader.CentralDirectoryOffset;

      for( int i = Items.Count - 1; i >= 0; i-- )
      {
        ItemHeader header = (ItemHeader)Items[ i ];
        StorageKey location = header.Location;

        long itemSize;
        bool knowsHeaderSize;

        if( header.LocalHeaderDisk == diskNumber )
        {
          itemSize = dataLimit - location.Offset;
          knowsHeaderSize = true;
        }
        else
        {
          // When the next boundary is on another disk, the extent cannot be measured, so an upper
          // estimate is used. HeaderSize is set to the 4-byte placeholder, which
          // OnMoveItemsSeekToData later replaces by reading the real header; for example, DataSize
          // 1000 with no descriptor gives 66556 - 4 = 66552.
          itemSize = 65536L + location.DataSize + 20;
          knowsHeaderSize = false;
        }

        if( header.HasDescriptorHeader )
        {
          long footerSize;

          if( !header.HasZip64ExtraHeader )
          {
            footerSize = 16; // maximum size to find the beginning of the descriptor
          }
          else
          {
            footerSize = 24;
          }

          location.FooterSize = footerSize;
          itemSize -= footerSize;
        }

        if( knowsHeaderSize )
        {
          long headerSize = itemSize - location.DataSize; // headerSize is actuallyHeader + data + descriptor !
          location.HeaderSize = headerSize;
          itemSize -= headerSize;
        }
        else
        {
          location.HeaderSize = 4; // mimimal requirements 
          itemSize -= 4;
        }

        location.DataSize = itemSize;
        diskNumber = header.LocalHeaderDisk;
        dataLimit = location.Offset;

        if( zipSession != null )
        {
          zipSession.OnReadingZipItemProgression( this.StorageFile );
        }
      }
    }

    /// <summary>
    /// Counts each item that will be copied as header plus data plus footer bytes. Items in other
    /// states add nothing.
    /// </summary>
    private static void CalculateMoveTotals( Storage storage, ref long itemCount, ref long byteCount )
    {
      foreach( StorageItem item in storage.Items )
      {
        if( ( item.State == StorageItemState.UpToDate )
          || ( item.State == StorageItemState.NeedUpdate ) )
        {
          byteCount = checked( byteCount + item.CurrentHeaderSize );
          byteCount = checked( byteCount + item.Location.DataSize );
          byteCount = checked( byteCount + item.CurrentFooterSize );

          itemCount = checked( itemCount + 1 );
        }
      }
    }

    /// <summary>
    /// Counts only NeedUpdate items, using header plus footer bytes, and skips any item whose total
    /// is zero.
    /// </summary>
    private static void CalculateUpdateTotals( Storage storage, ref long itemCount, ref long byteCount )
    {
      foreach( StorageItem item in storage.Items )
      {
        if( item.State == StorageItemState.NeedUpdate )
        {
          long bytes = checked( item.Location.HeaderSize + item.Location.FooterSize );
          if( bytes > 0 )
          {
            byteCount = checked( byteCount + bytes );

            itemCount = checked( itemCount + 1 );
          }
        }
      }
    }

    #endregion Update Helper Methods

  } // ZipStorage
}
