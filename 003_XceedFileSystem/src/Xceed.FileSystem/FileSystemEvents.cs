/*
 * Holds the progress and error event handlers for a file-system operation and decides which of
 * them should be raised. Sessions made by CreateSession ask the Wants properties before building
 * event data. They then call the matching On method, which checks the sender and arguments and
 * invokes the subscribed handlers. A nesting counter, raised by BeginSubOperation and lowered by
 * EndSubOperation, silences item progression, item completion, byte progression and path-exception
 * reporting while any sub-operation is open. Folder scanning and item exceptions are still
 * reported during that time.
 */
namespace Xceed.FileSystem
{
  public class FileSystemEvents
  {
    #region Static Properties

    /// <summary>
    /// Shared instance of EmptyFileSystemEvents, created once for the type and returned by every
    /// call.
    /// </summary>
    public static FileSystemEvents Empty { get {return m_empty;}}
    
    #endregion

    #region Events
    
    public event ScanningFolderEventHandler ScanningFolder;
    public event ItemProgressionEventHandler ItemProgression;
    public event ItemProgressionEventHandler ItemCompletion;
    public event ByteProgressionEventHandler ByteProgression;
    public event ItemExceptionEventHandler ItemException;
    public event PathExceptionEventHandler PathException;

    #endregion

    #region Public Methods

    public virtual FileSystemEventsSession CreateSession( object sender, object userData )
    {
      return new FileSystemEventsSession( this, sender, userData );
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Calls are meant to be paired with EndSubOperation; the checked block throws
    /// OverflowException instead of wrapping past int.MaxValue.
    /// </summary>
    public virtual void BeginSubOperation()
    {
      checked
      {
        m_subOperationCount++;
      }
    }

    public virtual void EndSubOperation()
    {
      checked
      {
        m_subOperationCount--;
      }

    }

    #endregion

    #region Internal virtual Properties

    protected internal virtual bool WantsScanningFolder
    {
      get 
      {
        return this.ScanningFolder != null;
      }
    }

    /// <summary>
    /// Returns false while any sub-operation is open, even when handlers are attached; for example,
    /// after one BeginSubOperation and no EndSubOperation the count is 1 and nothing is reported.
    /// </summary>
    protected internal virtual bool WantsItemProgression
    {
      get 
      {
        if( m_subOperationCount > 0 )
          return false;
        
        return this.ItemProgression != null;
      }
    }

    protected internal virtual bool WantsItemCompletion
    {
      get 
      {
        if( m_subOperationCount > 0 )
          return false;
        
        return this.ItemCompletion != null;
      }
    }

    protected internal virtual bool WantsByteProgression
    {
      get 
      {
        if( m_subOperationCount > 0 )
          return false;
        
        return this.ByteProgression != null;
      }
    }

    /// <summary>
    /// Unlike the progression properties, this ignores the sub-operation count, so errors inside
    /// nested work still reach handlers.
    /// </summary>
    protected internal virtual bool WantsItemException
    {
      get 
      {
        return this.ItemException != null;
      }
    }

    protected internal virtual bool WantsPathException
    {
      get 
      {
        if( m_subOperationCount > 0 )
          return false;
        
        return this.PathException != null;
      }
    }

    #endregion



    #region Internal virtual Methods

    /// <summary>
    /// The On methods do not consult the sub-operation count; callers are expected to check the
    /// matching Wants property first.
    /// </summary>
    protected internal virtual void OnByteProgression(object sender, ByteProgressionEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.ByteProgression != null )
        this.ByteProgression( sender, e );
    }

    protected internal virtual void OnItemProgression(object sender, ItemProgressionEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.ItemProgression != null )
        this.ItemProgression( sender, e );
    }


    protected internal virtual void OnItemCompletion(object sender, ItemProgressionEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.ItemCompletion != null )
        this.ItemCompletion( sender, e );
    }


    protected internal virtual void OnScanningFolder(object sender, ScanningFolderEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.ScanningFolder != null )
        this.ScanningFolder( sender, e );
    }
    
    protected internal virtual void OnItemException(object sender, ItemExceptionEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.ItemException != null )
        this.ItemException( sender, e );
    }
    
    protected internal virtual void OnPathException(object sender, PathExceptionEventArgs e)
    {
      ValidateParams( sender, e );

      if( this.PathException != null )
        this.PathException( sender, e );
    }
    
    #endregion

    #region Private Methods

    /// <summary>
    /// Throws ArgumentNullException before any handler runs, so a session built with a null sender
    /// fails on the first event it raises.
    /// </summary>
    protected void ValidateParams( object sender, FileSystemEventArgs e )
    {      

      if( sender == null )
        throw new System.ArgumentNullException( "sender", "Unable to raise an event from a null sender." );

      if( e == null )
        throw new System.ArgumentNullException( "e", "Unable to raise an event with null argument object." );
    }

    #endregion

    #region Private Members

    private int m_subOperationCount;
    private static EmptyFileSystemEvents m_empty = new EmptyFileSystemEvents();

    #endregion
  }
}
