/*
 * Delegates and argument classes for the scanning, progress and exception events, plus the event
 * source behind FileSystemEvents.Empty. Every argument class derives from FileSystemEventArgs,
 * which carries the current item, target item and user data as settable properties. The
 * progression arguments fix their ProgressionInfo values at construction, while the exception
 * arguments expose the exception and a settable Action for the handler's answer.
 */
using System;

namespace Xceed.FileSystem
{
  public delegate void ScanningFolderEventHandler( object sender, ScanningFolderEventArgs e );
  public delegate void ItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );
  public delegate void ByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );
  public delegate void ItemExceptionEventHandler( object sender, ItemExceptionEventArgs e );
  public delegate void PathExceptionEventHandler( object sender, PathExceptionEventArgs e );

  public class FileSystemEventArgs : EventArgs
  {
    /// <summary>
    /// Protected, so only the derived argument classes can be instantiated.
    /// </summary>
    protected FileSystemEventArgs()
    {
    }

    public FileSystemItem CurrentItem
    {
      get { return m_currentItem; }
      set { m_currentItem = value; }
    }

    public FileSystemItem TargetItem
    {
      get { return m_targetItem; }
      set { m_targetItem = value; }
    }

    public object UserData
    {
      get { return m_userData; }
      set { m_userData = value; }
    }

    private FileSystemItem m_currentItem;
    private FileSystemItem m_targetItem;
    private object m_userData;
  }

  public class ScanningFolderEventArgs : FileSystemEventArgs
  {
    public ScanningFolderEventArgs()
    {
    }
  }

  /// <summary>
  /// Holds the byte progress of the current file and of all files together, both fixed at
  /// construction.
  /// </summary>
  public class ByteProgressionEventArgs : FileSystemEventArgs
  {
    public ByteProgressionEventArgs( ProgressionInfo currentFileBytes, ProgressionInfo allFilesBytes )
    {
      m_currentFileBytes = currentFileBytes;
      m_allFilesBytes = allFilesBytes;
    }

    public ProgressionInfo CurrentFileBytes
    {
      get { return m_currentFileBytes; }
    }

    public ProgressionInfo AllFilesBytes
    {
      get { return m_allFilesBytes; }
    }

    private ProgressionInfo m_currentFileBytes;
    private ProgressionInfo m_allFilesBytes;
  }

  public class ItemProgressionEventArgs : FileSystemEventArgs
  {
    public ItemProgressionEventArgs( ProgressionInfo allItems )
    {
      m_allItems = allItems;
    }

    public ProgressionInfo AllItems
    {
      get { return m_allItems; }
    }

    private ProgressionInfo m_allItems;
  }

  public class ItemExceptionEventArgs : FileSystemEventArgs
  {
    public ItemExceptionEventArgs()
    {
    }

    public Exception Exception
    {
      get { return m_exception; }
      set { m_exception = value; }
    }

    /// <summary>
    /// An unset Action is Abort, the enum's zero value, which also equals Throw.
    /// </summary>
    public ItemExceptionAction Action
    {
      get { return m_action; }
      set { m_action = value; }
    }

    private Exception m_exception;
    private ItemExceptionAction m_action;
  }

  /// <summary>
  /// Adds the path that failed and the type of item being built to the item exception data.
  /// </summary>
  public class PathExceptionEventArgs : ItemExceptionEventArgs
  {
    public PathExceptionEventArgs()
    {
    }

    public string Path
    {
      get { return m_path; }
      set { m_path = value; }
    }

    public Type FileSystemType
    {
      get { return m_fileSystemType; }
      set { m_fileSystemType = value; }
    }

    private string m_path;
    private Type m_fileSystemType;
  }

  // The events of FileSystemEvents.Empty: nothing is ever raised, so its sessions keep no progression.
  internal class EmptyFileSystemEvents : FileSystemEvents
  {
    /// <summary>
    /// userData is not passed on; the session records only these events and the sender.
    /// </summary>
    public override FileSystemEventsSession CreateSession( object sender, object userData )
    {
      return new FileSystemEventsSession( this, sender );
    }

    /// <summary>
    /// Each Wants flag here is false, so this source requests no event of any kind.
    /// </summary>
    protected internal override bool WantsScanningFolder
    {
      get { return false; }
    }

    protected internal override bool WantsItemProgression
    {
      get { return false; }
    }

    protected internal override bool WantsItemCompletion
    {
      get { return false; }
    }

    protected internal override bool WantsByteProgression
    {
      get { return false; }
    }

    protected internal override bool WantsItemException
    {
      get { return false; }
    }

    protected internal override bool WantsPathException
    {
      get { return false; }
    }
  }
}
