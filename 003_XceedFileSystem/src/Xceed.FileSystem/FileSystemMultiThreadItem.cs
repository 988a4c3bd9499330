/*
 * Abstract base for items given to the multithreaded processing in Xceed.FileSystem.Threading. It
 * stores the session, the source and target pair and the replace-existing flag given at
 * construction, derives the display, source and destination names from that pair, and leaves the
 * processing steps of IMultiThreadItem to subclasses.
 */
using System;
using System.IO;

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

    /// <summary>
    /// Null when the pair has no target.
    /// </summary>
    public string DestinationName
    {
      get { return ( m_itemPair.target == null ) ? null : m_itemPair.target.FullName; }
    }

    /// <summary>
    /// Settable, unlike the values fixed at construction.
    /// </summary>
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
