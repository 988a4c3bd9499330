/*
 * Shared types of the storage layer: the reasons a disk is asked for, item states, duplicate-name
 * actions, and the contracts that let a stream move across the disks of a split storage. They also
 * include DiscardedStorageItem, a placeholder for a removed item.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xceed.FileSystem;

namespace Xceed.Utils.Storage
{
  // The values follow the order of the public Xceed.Zip.DiskRequiredReason, which ZipStorage casts to.
  internal enum DiskRequiredReason
  {
    Reading,
    Updating,
    Deleting,
    Renaming,
    MovingExistingItems,
    SplitSizeReached,
    DiskFull
  }

  internal enum StorageItemState
  {
    Unassigned,
    UpToDate,
    NeedUpdate,
    Discarded
  }

  internal enum DuplicateItemAction
  {
    Replace,
    Skip,
    Rename
  }

  internal interface ISpannedStorage
  {
    AbstractFile StorageFile { get; }
    ulong SplitSize { get; }
    bool AllowSpanning { get; }
    uint CurrentDiskNumber { get; }
    bool IsOnLastDisk { get; }
    bool HaveCurrentDiskNumber { get; }
    uint LastDiskNumber { get; }
    bool HaveLastDiskNumber { get; }

    void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason );
    Stream OpenStorageFileForWriting();
    Stream OpenStorageFileForReading();
  }

  internal interface ISpannedStream
  {
    uint DiskNumber { get; }
    ISpannedStorage Storage { get; }
    bool AllowBreak { get; set; }

    void ChangeDisk( uint diskNumber, DiskRequiredReason reason );
    void WriteNoBreak( Stream outerStream, byte[] buffer, int offset, int count );
  }

  internal class ReadItemsSession
  {
    public SortedList<StorageKey, StorageItem> Items;
  }

  // Keeps the place of a removed item in its storage until the storage is rebuilt.
  internal class DiscardedStorageItem : StorageItem
  {
    /// <summary>
    /// Copies each part of the removed item's location into this item's own key, so the placeholder
    /// covers the same header, data and footer bytes on the same disk and keeps the item's full
    /// name.
    /// </summary>
    public DiscardedStorageItem( StorageItem item )
    {
      StorageKey location = this.Location;
      StorageKey original = item.Location;

      location.Storage = original.Storage;
      location.DiskNumber = original.DiskNumber;
      location.Offset = original.Offset;
      location.HeaderSize = original.HeaderSize;
      location.DataSize = original.DataSize;
      location.FooterSize = original.FooterSize;

      m_fullName = item.FullName;
      this.State = StorageItemState.Discarded;
    }

    public override long CurrentHeaderSize
    {
      get
      {
        // The header size recorded at the original location; a placeholder has no header of its
        // own to measure.
        return this.Location.HeaderSize;
      }
    }

    public override string FullName
    {
      get
      {
        return m_fullName;
      }
      set
      {
        m_fullName = value;
      }
    }

    public override bool RequiresUpdateOnMove
    {
      get
      {
        // Moving a placeholder never needs it rewritten, since there is nothing of it to write.
        return false;
      }
    }

    public override long ReadHeader( ReadItemsSession readItemsSession, Stream source )
    {
      // A placeholder holds no readable header or data, so reading or writing it always throws
      // NotSupportedException.
      throw new NotSupportedException( "A discarded item cannot be read." );
    }

    public override long SkipData( ReadItemsSession readItemsSession, Stream source )
    {
      throw new NotSupportedException( "A discarded item cannot be read." );
    }

    public override long WriteHeader( Stream dest )
    {
      throw new NotSupportedException( "A discarded item cannot be written." );
    }

    private string m_fullName;
  }
}
