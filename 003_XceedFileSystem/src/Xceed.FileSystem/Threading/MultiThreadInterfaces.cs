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

namespace Xceed.FileSystem
{
  using Xceed.FileSystem.Threading;

  internal abstract class FileSystemMultiThreadItem : IMultiThreadItem
  {
    protected FileSystemMultiThreadItem( FileSystemEventsSession session, ItemPair itemPair, bool replaceExistingFiles )
    {
      m_session = session;
      m_itemPair = itemPair;
      m_replaceExistingFiles = replaceExistingFiles;
    }

    internal FileSystemEventsSession SessionInternal
    {
      get { return m_session; }
    }

    internal ItemPair ItemPairInternal
    {
      get { return m_itemPair; }
    }

    internal bool ReplaceExistingFilesInternal
    {
      get { return m_replaceExistingFiles; }
    }

    public string DisplayName
    {
      get { return m_itemPair.current.Name; }
    }

    public string SourceName
    {
      get { return m_itemPair.current.FullName; }
    }

    public string DestinationName
    {
      get { return ( m_itemPair.target == null ) ? null : m_itemPair.target.FullName; }
    }

    public Exception Exception
    {
      get { return m_exception; }
      set { m_exception = value; }
    }

    public abstract bool CanBeProcessed();

    public abstract void Setup( Stream bufferStream );

    public abstract void Process( out Exception exception );

    public abstract void Complete( Exception exception );

    public abstract Stream OpenPhysicalDestination();

    private FileSystemEventsSession m_session;
    private ItemPair m_itemPair;
    private bool m_replaceExistingFiles;
    private Exception m_exception;
  }
}
