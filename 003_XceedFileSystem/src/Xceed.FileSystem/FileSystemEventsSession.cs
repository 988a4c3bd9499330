/*
 * Tracks one file-system operation: it queues source/target item pairs, counts items and bytes,
 * and reports progress and errors through a FileSystemEvents instance. Callers register work with
 * OnNewItemToProcess, which adds to the totals, then pull pairs with GetNextItemPair, which raises
 * item progression and, for files, an opening byte event. OnBytesProcessed, OnBytesCompleted and
 * OnItemCompleted report progress within the current item, and an empty queue triggers
 * OnCompletion. The event-argument objects are created once and reused for every raise, and user
 * data is copied into them before each event and read back afterwards so handlers can replace it.
 */
namespace Xceed.FileSystem
{
  public class FileSystemEventsSession
  {
    #region constructors

    /// <summary>
    /// The three counters are shared with the argument objects, so whatever is written to
    /// m_currentFileBytes, m_allFilesBytes or m_allItems is what handlers later read.
    /// </summary>
    protected internal FileSystemEventsSession( FileSystemEvents events, 
                                                object sender, 
                                                object userData )
    {
      m_events = events;
      m_sender = sender;
      m_userData = userData;

      m_currentFileBytes = new ProgressionInfo();
      m_allFilesBytes = new ProgressionInfo();
      m_allItems = new ProgressionInfo();

      m_scanningFolderArgs = new ScanningFolderEventArgs();
      m_byteProgressionArgs = new ByteProgressionEventArgs( m_currentFileBytes, m_allFilesBytes );
      m_itemProgressionArgs = new ItemProgressionEventArgs( m_allItems );
      m_pathExceptionArgs = new PathExceptionEventArgs();
      m_itemExceptionArgs = new ItemExceptionEventArgs();
    }

    /// <summary>
    /// Leaves the counters and event arguments null; only the queue, created by its field
    /// initializer, is ready, and the null test on m_allItems in GetNextItemPair covers this case.
    /// </summary>
    internal FileSystemEventsSession( FileSystemEvents events, object sender )
    {
      m_events = events;
      m_sender = sender;
    }

    /// <summary>
    /// Drops the sorted list and its comparer, so later items go back to the FIFO queue and
    /// AssignComparer may be called again with any comparer.
    /// </summary>
    internal void Reset()
    {
      m_itemPairQueue.Clear();
      m_itemPairList = null;
      m_itemPairListComparer = null;
    }
    #endregion constructors

    #region Properties

    public FileSystemEvents Events
    {
      get
      {
        return m_events;
      }
    }

    public object UserData
    {
      get
      {
        return m_userData;
      }
    }

    public FileSystemItem CurrentItem
    {
      get
      {
        return m_currentItem;
      }
      set
      {
        m_currentItem = value;
      }
    }

    public FileSystemItem TargetItem
    {
      get
      {
        return m_targetItem;
      }
      set
      {
        m_targetItem = value;
      }
    }

    /// <summary>
    /// Checks whichever container is active: the queue until AssignComparer runs, the sorted list
    /// after it.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        if( m_itemPairList == null )
          return ( m_itemPairQueue.Count == 0 );
        else
          return ( m_itemPairList.Count == 0 );
      }
    }

    public Xceed.FileSystem.Threading.IMultiThreadManager MultiThreadManager
    {
      get
      {
        return m_multiThreadManager;
      }

      set
      {
        m_multiThreadManager = value;
      }
    }

    #endregion Properties

    #region Methods

    public void OnScanningFolder( AbstractFolder currentFolder )
    {
      if( m_events.WantsScanningFolder )
      {
        m_scanningFolderArgs.CurrentItem = currentFolder;
        m_scanningFolderArgs.UserData = m_userData;

        try
        {
          m_events.OnScanningFolder( m_sender, m_scanningFolderArgs );
        }
        catch( System.Exception e )
        {
          throw new System.Reflection.TargetInvocationException( e );
        }

        m_userData = m_scanningFolderArgs.UserData;
      }
    }

    /// <summary>
    /// A pair is stored only when at least one side is non-null, yet the totals below are still
    /// updated. The byte total uses the size of currentItem only, which is 0 for folders, missing
    /// files and null.
    /// </summary>
    public void OnNewItemToProcess( FileSystemItem currentItem, FileSystemItem targetItem )
    {
      if((currentItem != null) || (targetItem != null))
      {
        var item = new ItemPair( currentItem, targetItem );

        if( m_itemPairList == null )
          m_itemPairQueue.Enqueue( item );
        else
          m_itemPairList.Add( item, item );
      }
      
      if( m_events.WantsByteProgression )
      {
        var size = this.GetItemSize( currentItem );
        
        if( size > 0 )
        {
          checked
          {
            m_allFilesBytes.Total += size;
          }
        }
      }

      if( m_events.WantsItemProgression || m_events.WantsItemCompletion )
      {
        checked
        {
          m_allItems.Total++;
        }
      }
    }

    /// <summary>
    /// Item progression is raised before Processed is incremented, so for the first item handlers
    /// see Processed 0, and it becomes 1 afterwards. The byte block resets the current-file
    /// counters, sets Total to the file size and raises one event with 0 bytes processed.
    /// </summary>
    public void OnProcessingNewItem( FileSystemItem current, FileSystemItem target, bool raiseBytesProgression )
    {
      this.CurrentItem           = current;
      this.TargetItem = target;

      if( m_events.WantsItemProgression )
      {
        m_itemProgressionArgs.CurrentItem = this.CurrentItem;
        m_itemProgressionArgs.TargetItem = this.TargetItem;
        m_itemProgressionArgs.UserData = m_userData;

        try
        {
          m_events.OnItemProgression( m_sender, m_itemProgressionArgs );
        }
        catch( System.Exception e )
        {
          throw new System.Reflection.TargetInvocationException( e );
        }
        
        m_userData = m_itemProgressionArgs.UserData;
      }

      if( m_events.WantsItemProgression || m_events.WantsItemCompletion )
      {
        checked
        {
          m_allItems.Processed++;
        }
      }

      if( m_events.WantsByteProgression & raiseBytesProgression )
      {
        m_byteProgressionArgs.CurrentItem = this.CurrentItem;
        m_byteProgressionArgs.TargetItem = this.TargetItem;

        m_currentFileBytes.Total = 0;
        m_currentFileBytes.Processed = 0;

        var size = this.GetItemSize( current );

        if( size > 0 )
        {
          checked
          {
            m_currentFileBytes.Total += size;
          }
        }

        m_byteProgressionArgs.UserData = m_userData;

        try
        {
          m_events.OnByteProgression( m_sender, m_byteProgressionArgs );
        }
        catch( System.Exception e )
        {
          throw new System.Reflection.TargetInvocationException( e );
        }
        
        m_userData = m_byteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// When nothing is left, completion is raised only if every counted item was processed; with
    /// counting disabled, both counts stay 0 and are equal, so completion is still attempted.
    /// </summary>
    public ItemPair GetNextItemPair( bool raiseBytesProgression )
    {
      if( this.IsEmpty )
      {
        if( m_allItems == null || (m_allItems.Processed == m_allItems.Total) )
        {
          this.OnCompletion();
        }
        
        return null;
      }

      ItemPair next = null;
      
      if( m_itemPairList == null )
      {
        next = m_itemPairQueue.Dequeue();
      }
      else
      {
        next = m_itemPairList.Values[0];
        m_itemPairList.RemoveAt( 0 );
      }

      // Only files get an opening byte-progression event; folders and other items always pass
      // false.
      if( next.current is AbstractFile )
        OnProcessingNewItem( next.current, next.target, raiseBytesProgression );
      else
        OnProcessingNewItem( next.current, next.target, false );

      return next;
    }

    /// <summary>
    /// An event is raised each time the current file's processed count crosses a multiple of 65536
    /// bytes, or when the file reaches 100 percent. For example, 60000 processed gives
    /// previousSteps 0; adding 10000 gives 70000, and 70000 / 65536 = 1 &gt; 0, so the event fires.
    /// The checked int cast throws OverflowException if the step count exceeds the int range.
    /// </summary>
    public void OnBytesProcessed( long increment )
    {
      if( m_events.WantsByteProgression )
      {
        checked
        {
          int previousSteps = (int)(m_currentFileBytes.Processed / RAISE_BYTE_PROGRESSION_THRESHOLD);

          m_currentFileBytes.Processed += increment;
          m_allFilesBytes.Processed    += increment;
          m_byteProgressionArgs.UserData = m_userData;

          if( ( (m_currentFileBytes.Processed / RAISE_BYTE_PROGRESSION_THRESHOLD) > previousSteps ) 
            || ( m_currentFileBytes.Percent == 100 ) )
          {
            try
            {
              m_events.OnByteProgression( m_sender, m_byteProgressionArgs );
            }
            catch( System.Exception e )
            {
              throw new System.Reflection.TargetInvocationException( e );
            }
          }
        }
        
        m_userData = m_byteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Adds whatever the current file still lacks, so the counters end at the file size and the
    /// final byte event can fire. For example, Total 1000 and Processed 800 give an increment of
    /// 200. Nothing happens when Processed already meets or exceeds Total.
    /// </summary>
    public void OnBytesCompleted()
    {
      if( m_events.WantsByteProgression )
      {
        long increment = checked( m_currentFileBytes.Total - m_currentFileBytes.Processed );
        
        if( increment > 0 )
        {
          this.OnBytesProcessed( increment );
        }
      }
    }

    /// <summary>
    /// A handler exception here propagates as thrown, without the TargetInvocationException
    /// wrapping used by the other raisers.
    /// </summary>
    public void OnItemCompleted()
    {
      if( m_events.WantsItemCompletion )
      {
        m_itemProgressionArgs.CurrentItem = this.CurrentItem;
        m_itemProgressionArgs.TargetItem = this.TargetItem;

        m_itemProgressionArgs.UserData = m_userData;
        m_events.OnItemCompletion( m_sender, m_itemProgressionArgs );
        m_userData = m_itemProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Removes the current file's processed bytes from the overall count and zeroes them, so the
    /// same file can be counted again from the start.
    /// </summary>
    public void OnUndoBytesProcessed()
    {
      if( m_events.WantsByteProgression )
      {
        checked
        {
          m_allFilesBytes.Processed    -= m_currentFileBytes.Processed;
          m_currentFileBytes.Processed = 0;
        }
      }
    }

    /// <summary>
    /// Exceptions that are neither FileSystemException nor accepted by
    /// ExceptionFilter.IsPublicException are first wrapped in FileSystemInternalException. Handlers
    /// start with Abort. If they keep Abort and the same exception, the wrapper is thrown when one
    /// was made; otherwise Abort is returned to the caller. If they substitute another exception
    /// and keep Abort, that exception is thrown. Any other action is returned unchanged.
    /// </summary>
    public ItemExceptionAction OnException( System.Exception except )
    {
      System.Exception wrapper = null;

      if( !( except is FileSystemException ) &&
        !Xceed.Utils.Exceptions.ExceptionFilter.IsPublicException( except ) )
      {
        wrapper = new FileSystemInternalException( except );

        except = wrapper;
      }
      
      if( m_events.WantsItemException )
      {
        m_itemExceptionArgs.CurrentItem = this.CurrentItem;
        m_itemExceptionArgs.TargetItem = this.TargetItem;
        m_itemExceptionArgs.Action = ItemExceptionAction.Abort;
        m_itemExceptionArgs.Exception = except;
        m_itemExceptionArgs.UserData = m_userData;
        
        try
        {
          m_events.OnItemException( m_sender, m_itemExceptionArgs );
        }
        catch( System.Exception e )
        {
          throw new System.Reflection.TargetInvocationException( e );
        }

        m_userData = m_itemExceptionArgs.UserData;

        if( m_itemExceptionArgs.Action == ItemExceptionAction.Abort )
        {
          if( except == m_itemExceptionArgs.Exception )
          {
            if( wrapper != null )
              throw wrapper;
          }
          else
          {
            // the exception was replaced, we can only throw the new one
            throw m_itemExceptionArgs.Exception;
          }
        }

        return m_itemExceptionArgs.Action;
      }
      else
      {
        if( wrapper != null )
          throw wrapper;

        return ItemExceptionAction.Abort;
      }
    }

    /// <summary>
    /// Works like OnException, but handlers may also rewrite the path, which is passed back through
    /// the ref parameter. With no handler, or when the handler keeps Abort, a wrapped exception is
    /// thrown, while an unwrapped one returns Abort.
    /// </summary>
    public ItemExceptionAction OnPathException( System.Exception exception, 
                                                System.Type targetType, 
                                                ref string path )
    {
      ItemExceptionAction action = ItemExceptionAction.Abort;

      System.Exception wrapper = null;

      if( !( exception is FileSystemException ) &&
        !Xceed.Utils.Exceptions.ExceptionFilter.IsPublicException( exception ) )
      {
        wrapper = new FileSystemInternalException( exception );
        exception = wrapper;
      }

      if( m_events.WantsPathException )
      {
        m_pathExceptionArgs.CurrentItem = this.CurrentItem;
        m_pathExceptionArgs.TargetItem = this.TargetItem;
        m_pathExceptionArgs.Action = ItemExceptionAction.Abort;
        m_pathExceptionArgs.Path = path;
        m_pathExceptionArgs.FileSystemType = targetType;
        m_pathExceptionArgs.Exception = exception;
        m_pathExceptionArgs.UserData = m_userData;

        try
        {
          m_events.OnPathException( m_sender, m_pathExceptionArgs );
        }
        catch( System.Exception e )
        {
          throw new System.Reflection.TargetInvocationException( e );
        }

        m_userData = m_pathExceptionArgs.UserData;
        path = m_pathExceptionArgs.Path;
        action = m_pathExceptionArgs.Action;
      }

      if( ( action == ItemExceptionAction.Abort ) && ( wrapper != null ) )
        throw wrapper;

      return action;
    }

    public void OnCompletion()
    {
      if( m_events.WantsItemProgression )
      {
        // Before raising this event, also check 
        //   to make sure some operations were done.
        //   If m_itemProgressionArgs.AllItems.Processed is different
        //   than 0, the progression event will be called.
        //   if it's 0, it won't.

        if( m_itemProgressionArgs.AllItems.Processed > 0 )
        {
          m_itemProgressionArgs.UserData = m_userData;
          
          try
          {
            m_events.OnItemProgression( m_sender, m_itemProgressionArgs );
          }
          catch( System.Exception e )
          {
            throw new System.Reflection.TargetInvocationException( e );
          }
          
          // Clears the items so the reused arguments no longer refer to the last processed pair.
          m_itemProgressionArgs.CurrentItem = null;
          m_itemProgressionArgs.TargetItem = null;

          m_userData = m_itemProgressionArgs.UserData;
        }
      }
    }

    /// <summary>
    /// The first call moves all queued pairs into a list sorted by the comparer and returns true. A
    /// later call with the same comparer instance returns false, and a different instance throws.
    /// SortedList.Add throws ArgumentException when two pairs compare equal, so the comparer must
    /// distinguish every pair.
    /// </summary>
    public bool AssignComparer( System.Collections.Generic.IComparer<ItemPair> comparer )
    {
      if( comparer == null )
        throw new System.ArgumentNullException( "comparer" );

      if( m_itemPairList != null )
      {
        // if the comparer is different
        if( m_itemPairListComparer != comparer )
          throw new FileSystemInternalException( "Already using a different comparer." );

        return false;
      }

      m_itemPairList = new System.Collections.Generic.SortedList<ItemPair, ItemPair>( comparer );
      m_itemPairListComparer = comparer;

      while( m_itemPairQueue.Count > 0 )
      {
        var item = m_itemPairQueue.Dequeue();
        m_itemPairList.Add( item, item );
      }

      return true;
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Returns the size only for a file that exists; folders, null and missing files count as 0.
    /// </summary>
    protected virtual long GetItemSize( FileSystemItem item )
    {
      long size = 0;

      var file = item as AbstractFile;

      if( ( file != null ) && ( file.Exists ) )
        size = file.Size;

      return size;
    }

    #endregion Protected methods

    #region Protected members

    protected ProgressionInfo m_currentFileBytes;
    protected ProgressionInfo m_allFilesBytes;
    protected ProgressionInfo m_allItems;
    protected ScanningFolderEventArgs m_scanningFolderArgs;
    protected ByteProgressionEventArgs m_byteProgressionArgs;
    protected ItemProgressionEventArgs m_itemProgressionArgs;
    protected ItemExceptionEventArgs m_itemExceptionArgs;
    protected PathExceptionEventArgs m_pathExceptionArgs;
    protected FileSystemItem m_currentItem;
    protected FileSystemItem m_targetItem;
    protected System.Collections.Generic.Queue<ItemPair> m_itemPairQueue = new System.Collections.Generic.Queue<ItemPair>();
    protected System.Collections.Generic.SortedList<ItemPair, ItemPair> m_itemPairList;

    protected FileSystemEvents m_events;
    protected object m_sender;
    protected object m_userData;

    #endregion

    #region Private members

    /// <summary>
    /// Spacing of byte-progression events within one file, used by OnBytesProcessed.
    /// </summary>
    private const long RAISE_BYTE_PROGRESSION_THRESHOLD = 65536;

    private System.Collections.Generic.IComparer<ItemPair> m_itemPairListComparer;
    private Xceed.FileSystem.Threading.IMultiThreadManager m_multiThreadManager;

    #endregion
  }
}
