/*
 * Interfaces for multithreaded item processing: an item with display, source and destination
 * names, an exception slot and processing steps; a manager that queues and processes items with a
 * thread count and per-thread memory; and a sink that writes item data from arrays or streams.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.Threading
{
  public interface IMultiThreadItem
  {
    string DisplayName { get; }

    string SourceName { get; }

    string DestinationName { get; }

    Exception Exception { get; set; }

    bool CanBeProcessed();

    void Setup( Stream bufferStream );

    void Process( out Exception exception );

    void Complete( Exception exception );

    Stream OpenPhysicalDestination();
  }

  public interface IMultiThreadManager
  {
    int NumThreads { get; }

    int MemoryPerThread { get; }

    void QueueItem( IMultiThreadItem item );

    void ProcessItems( bool wait );
  }

  public interface IMultiThreadWriteItemData
  {
    void WriteItemData( byte[] buffer, int offset, int count );

    void WriteItemData( byte[] itemData );

    long WriteItemData( Stream itemData );

    long WriteItemData( Stream itemData, int bufferSize );

    long WriteItemData( Stream itemData, byte[] buffer );

    long WriteItemData( Stream itemData, byte[] buffer, int offset, int count );
  }
}
