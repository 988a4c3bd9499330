/*
 * Raises zip progress and disk-request events to a ZipEvents object and keeps the progress
 * counters between calls. The constructor builds every event args object around three shared
 * ProgressionInfo counters, so all handlers read the same numbers. Each raise method runs only
 * when the matching Wants flag is set. It copies the session user data into the args, wraps any
 * handler exception in TargetInvocationException and copies the user data back afterwards.
 * Initialize methods set totals before progress is reported, and completion methods send a final
 * event or the remaining bytes.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Xceed.Utils.Exceptions;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  public class ZipEventsSession : FileSystemEventsSession
  {
    /// <summary>
    /// Each kind of event reuses one args object for the whole session, so a handler that keeps it
    /// will see its values change on later calls.
    /// </summary>
    protected ItemProgressionEventArgs m_readingZipItemProgressionArgs;

    protected ByteProgressionEventArgs m_buildingZipByteProgressionArgs;
    protected ItemProgressionEventArgs m_buildingZipItemProgressionArgs;

    protected ByteProgressionEventArgs m_copyingZipByteProgressionArgs;

    protected ByteProgressionEventArgs m_gatheringZipContentByteProgressionArgs;

    /// <summary>
    /// The events object given to the base constructor, held as ZipEvents so the zip-specific Wants
    /// flags and raise methods can be reached.
    /// </summary>
    protected ZipEvents m_zipEvents;

    //bytes processed while building the zips
    protected ProgressionInfo m_zipCurrentFileBytes;
    protected ProgressionInfo m_zipAllFilesBytes;

    //fileSystemItems processed while building the zips
    protected ProgressionInfo m_zipAllItems;

    protected internal ZipEventsSession( ZipEvents events, object sender, object userData )
      : base( events, sender, userData )
    {
      m_zipEvents = events;

      m_zipCurrentFileBytes = new ProgressionInfo();
      m_zipAllFilesBytes = new ProgressionInfo();
      m_zipAllItems = new ProgressionInfo();

      // Reading and building item args share m_zipAllItems, and all byte args share both byte
      // counters, so any method that advances a counter moves what every args object reports.
      m_readingZipItemProgressionArgs = new ItemProgressionEventArgs( m_zipAllItems );

      m_buildingZipByteProgressionArgs = new ByteProgressionEventArgs( m_zipCurrentFileBytes, m_zipAllFilesBytes );
      m_buildingZipItemProgressionArgs = new ItemProgressionEventArgs( m_zipAllItems );

      m_copyingZipByteProgressionArgs = new ByteProgressionEventArgs( m_zipCurrentFileBytes, m_zipAllFilesBytes );

      m_gatheringZipContentByteProgressionArgs = new ByteProgressionEventArgs( m_zipCurrentFileBytes, m_zipAllFilesBytes );
    }

    /// <summary>
    /// Hides the base Events property so that it returns the zip-specific type.
    /// </summary>
    public new ZipEvents Events
    {
      get
      {
        return m_zipEvents;
      }
    }

    public ProgressionInfo ZipAllItems
    {
      get
      {
        return m_zipAllItems;
      }
    }

    public ProgressionInfo ZipAllFileBytes
    {
      get
      {
        return m_zipAllFilesBytes;
      }
    }

    public ProgressionInfo ZipCurrentFileBytes
    {
      get
      {
        return m_zipCurrentFileBytes;
      }
    }

    /// <summary>
    /// Each Initialize method sets Processed back to zero and stores the Total, which later
    /// progression calls and the completion methods measure against.
    /// </summary>
    public void InitializeTotalItems( long totalItems )
    {
      m_zipAllItems.Processed = 0;
      m_zipAllItems.Total = totalItems;
    }

    public void InitializeTotalBytes( long totalBytes )
    {
      m_zipAllFilesBytes.Processed = 0;
      m_zipAllFilesBytes.Total = totalBytes;
    }

    public void InitializeCurrentTotalBytes( long totalBytes )
    {
      m_zipCurrentFileBytes.Processed = 0;
      m_zipCurrentFileBytes.Total = totalBytes;
    }

    /// <summary>
    /// The item counter advances only after a handler has run, so with no subscriber
    /// ZipAllItems.Processed stays unchanged.
    /// </summary>
    public void OnReadingZipItemProgression( FileSystemItem currentItem )
    {
      if( m_zipEvents.WantsReadingZipItemProgression == true )
      {
        m_readingZipItemProgressionArgs.CurrentItem = currentItem;
        m_readingZipItemProgressionArgs.UserData = m_userData;

        try
        {
          m_zipEvents.OnReadingZipItemProgression( m_sender, m_readingZipItemProgressionArgs );
        }
        catch( Exception ex )
        {
          throw new TargetInvocationException( ex );
        }

        m_userData = m_readingZipItemProgressionArgs.UserData;

        m_zipAllItems.Processed++;
      }
    }

    public void OnBuildingZipItemProgression( FileSystemItem currentItem )
    {
      if( m_zipEvents.WantsBuildingZipItemProgression == true )
      {
        m_buildingZipItemProgressionArgs.CurrentItem = currentItem;
        m_buildingZipItemProgressionArgs.UserData = m_userData;

        try
        {
          m_zipEvents.OnBuildingZipItemProgression( m_sender, m_buildingZipItemProgressionArgs );
        }
        catch( Exception ex )
        {
          throw new TargetInvocationException( ex );
        }

        m_userData = m_buildingZipItemProgressionArgs.UserData;

        m_zipAllItems.Processed++;
      }
    }

    /// <summary>
    /// Apart from one first event when called with increment 0 before any bytes are counted, events
    /// fire only when the current-file count crosses a 65536-byte boundary or reaches 100 percent.
    /// For example, 60000 plus 10000 gives 70000 / 65536 = 1 &gt; 0 and raises an event. 0 plus
    /// 5000 gives 0 and stays silent unless the file is complete. Counters advance only when the
    /// event is wanted.
    /// </summary>
    public void OnBuildingZipByteProgression( long increment )
    {
      if( m_zipEvents.WantsBuildingZipByteProgression == true )
      {
        m_buildingZipByteProgressionArgs.UserData = m_userData;

        if( increment == 0 && m_zipCurrentFileBytes.Processed == 0 )
        {
          try
          {
            m_zipEvents.OnBuildingZipByteProgression( m_sender, m_buildingZipByteProgressionArgs );
          }
          catch( Exception ex )
          {
            throw new TargetInvocationException( ex );
          }
        }

        int previousValue = ( int )( m_zipCurrentFileBytes.Processed / 65536 );

        m_zipCurrentFileBytes.Processed += increment;
        m_zipAllFilesBytes.Processed += increment;

        // progression event are raised at the chosen interval
        if( ( ( m_zipCurrentFileBytes.Processed / 65536 ) > previousValue ) || ( m_zipCurrentFileBytes.Percent == 100 ) )
        {
          try
          {
            m_zipEvents.OnBuildingZipByteProgression( m_sender, m_buildingZipByteProgressionArgs );
          }
          catch( Exception ex )
          {
            throw new TargetInvocationException( ex );
          }
        }

        m_userData = m_buildingZipByteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Unlike the other raise methods, this one lets handler exceptions propagate without wrapping
    /// them.
    /// </summary>
    [Obsolete( "This should no longer be called as the zip file is now created directly in its final destination. You can override OnGatheringZipContentByteProgression to retrieve progress information during the step preceding the creation of the zip file." )]
    [EditorBrowsable( EditorBrowsableState.Never )]
    public void OnCopyingZipByteProgression( long increment )
    {
      if( m_zipEvents.WantsCopyingZipByteProgression == true )
      {
        if( increment == 0 && m_zipCurrentFileBytes.Processed == 0 )
        {
          m_zipEvents.OnCopyingZipByteProgression( m_sender, m_copyingZipByteProgressionArgs );
        }

        int previousValue = ( int )( m_zipCurrentFileBytes.Processed / 65536 );

        m_zipCurrentFileBytes.Processed += increment;
        m_zipAllFilesBytes.Processed += increment;

        m_copyingZipByteProgressionArgs.UserData = m_userData;

        // progression event are raised at the chosen interval
        if( ( ( m_zipCurrentFileBytes.Processed / 65536 ) > previousValue ) || ( m_zipCurrentFileBytes.Percent == 100 ) )
        {
          m_zipEvents.OnCopyingZipByteProgression( m_sender, m_copyingZipByteProgressionArgs );
        }

        m_userData = m_copyingZipByteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Uses the same throttling as OnBuildingZipByteProgression, on the same shared current-file
    /// and all-files counters.
    /// </summary>
    public void OnGatheringZipContentByteProgression( long increment )
    {
      if( m_zipEvents.WantsGatheringZipContentByteProgression == true )
      {
        m_gatheringZipContentByteProgressionArgs.UserData = m_userData;

        if( increment == 0 && m_zipCurrentFileBytes.Processed == 0 )
        {
          try
          {
            m_zipEvents.OnGatheringZipContentByteProgression( m_sender, m_gatheringZipContentByteProgressionArgs );
          }
          catch( Exception ex )
          {
            throw new TargetInvocationException( ex );
          }
        }

        int previousValue = ( int )( m_zipCurrentFileBytes.Processed / 65536 );

        m_zipCurrentFileBytes.Processed += increment;
        m_zipAllFilesBytes.Processed += increment;

        // progression event are raised at the chosen interval
        if( ( ( m_zipCurrentFileBytes.Processed / 65536 ) > previousValue ) || ( m_zipCurrentFileBytes.Percent == 100 ) )
        {
          try
          {
            m_zipEvents.OnGatheringZipContentByteProgression( m_sender, m_gatheringZipContentByteProgressionArgs );
          }
          catch( Exception ex )
          {
            throw new TargetInvocationException( ex );
          }
        }

        m_userData = m_gatheringZipContentByteProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Sends one last event for the current item once at least one item was counted, without
    /// advancing the counter. It then clears the current and target items so they are not reported
    /// again.
    /// </summary>
    public void OnBuildingZipItemCompletion()
    {
      if( m_zipEvents.WantsBuildingZipItemProgression == true
        && m_buildingZipItemProgressionArgs.AllItems.Processed > 0 )
      {
        m_buildingZipItemProgressionArgs.UserData = m_userData;

        try
        {
          m_zipEvents.OnBuildingZipItemProgression( m_sender, m_buildingZipItemProgressionArgs );
        }
        catch( Exception ex )
        {
          throw new TargetInvocationException( ex );
        }

        m_buildingZipItemProgressionArgs.CurrentItem = null;
        m_buildingZipItemProgressionArgs.TargetItem = null;

        m_userData = m_buildingZipItemProgressionArgs.UserData;
      }
    }

    public void OnReadingZipItemCompletion()
    {
      if( m_zipEvents.WantsReadingZipItemProgression == true
        && m_readingZipItemProgressionArgs.AllItems.Processed > 0 )
      {
        m_readingZipItemProgressionArgs.UserData = m_userData;

        try
        {
          m_zipEvents.OnReadingZipItemProgression( m_sender, m_readingZipItemProgressionArgs );
        }
        catch( Exception ex )
        {
          throw new TargetInvocationException( ex );
        }

        m_readingZipItemProgressionArgs.CurrentItem = null;
        m_readingZipItemProgressionArgs.TargetItem = null;

        m_userData = m_readingZipItemProgressionArgs.UserData;
      }
    }

    /// <summary>
    /// Always throws FileSystemInternalException, so this completion must not be raised.
    /// </summary>
    public void OnCopyingZipByteCompletion()
    {
      throw new FileSystemInternalException( "The CopyingZipByteCompletion event is now obsolete and should not be raised." );
    }

    /// <summary>
    /// Sends the bytes still missing for the current file so progress ends at Total. For example,
    /// Total 100000 with 70000 processed sends an increment of 30000. Nothing is sent once
    /// Processed reaches Total, and the bytes are counted only if the gathering event is wanted.
    /// </summary>
    public void OnGatheringZipContentByteCompletion()
    {
      if( m_zipCurrentFileBytes.Total - m_zipCurrentFileBytes.Processed > 0 )
      {
        OnGatheringZipContentByteProgression( m_zipCurrentFileBytes.Total - m_zipCurrentFileBytes.Processed );
      }
    }

    public void OnBuildingZipByteCompletion()
    {
      if( m_zipCurrentFileBytes.Total - m_zipCurrentFileBytes.Processed > 0 )
      {
        OnBuildingZipByteProgression( m_zipCurrentFileBytes.Total - m_zipCurrentFileBytes.Processed );
      }
    }

    /// <summary>
    /// Fills the caller's args with the session's current item, target item and user data before
    /// raising, then keeps any user data the handler changed. The caller reads any new segment
    /// file, split size or action from the same args.
    /// </summary>
    public void OnDiskRequired( DiskRequiredEventArgs e )
    {
      if( m_zipEvents.WantsDiskRequired == true )
      {
        e.CurrentItem = m_currentItem;
        e.TargetItem = m_targetItem;
        e.UserData = m_userData;

        try
        {
          m_zipEvents.OnDiskRequired( m_sender, e );
        }
        catch( Exception ex )
        {
          throw new TargetInvocationException( ex );
        }

        m_userData = e.UserData;
      }
    }
  }
}
