/*
 * Carries a request for one segment of a split zip file to a DiskRequired handler. The constructor
 * validates every argument. The handler may then replace the segment file, the split size and the
 * action, and each setter applies the same check as the constructor. The reason and the disk
 * number stay fixed.
 */
using System;
using Xceed.Utils.Exceptions;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  public class DiskRequiredEventArgs : FileSystemEventArgs
  {
    private DiskRequiredReason m_reason;
    private AbstractFile m_zipFile;
    private int m_number;
    private long m_splitSize;
    private DiskRequiredAction m_action;

    internal DiskRequiredEventArgs( DiskRequiredReason reason, AbstractFile zipFile, int diskNumber, long splitSize, DiskRequiredAction defaultAction )
      : base()
    {
      // Enum.IsDefined rejects integer values cast to the enum that match none of its declared
      // members.
      if( !Enum.IsDefined( typeof( DiskRequiredReason ), reason ) )
        throw new ArgumentException( "Unknown reason.", "reason" );
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );
      // Disk numbers start at 1, while a split size of zero is accepted.
      if( diskNumber < 1 )
        ThrowException.ThrowArgumentOutOfRangeException( "diskNumber", diskNumber, "The disk number cannot be less than 1." );
      if( splitSize < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "splitSize", splitSize, "The split size cannot be less than zero." );
      if( !Enum.IsDefined( typeof( DiskRequiredAction ), defaultAction ) )
        throw new ArgumentException( "Unknown default action.", "defaultAction" );

      m_reason = reason;
      m_zipFile = zipFile;
      m_number = diskNumber;
      m_splitSize = splitSize;
      m_action = defaultAction;
    }

    public DiskRequiredReason Reason
    {
      get
      {
        return m_reason;
      }
    }

    public AbstractFile ZipFile
    {
      get
      {
        return m_zipFile;
      }
      // A handler may point the request at a different file for this segment, but not at null.
      set
      {
        if( value == null )
          throw new ArgumentNullException( "value", "The next zip file segment cannot be null." );

        m_zipFile = value;
      }
    }

    public int DiskNumber
    {
      get
      {
        return m_number;
      }
    }

    public long SplitSize
    {
      get
      {
        return m_splitSize;
      }
      set
      {
        if( value < 0 )
          ThrowException.ThrowArgumentOutOfRangeException( "value", value, "The split size cannot be less than zero." );

        m_splitSize = value;
      }
    }

    public DiskRequiredAction Action
    {
      get
      {
        return m_action;
      }
      set
      {
        if( !Enum.IsDefined( typeof( DiskRequiredAction ), value ) )
          throw new ArgumentException( "Unknown action.", "value" );

        m_action = value;
      }
    }
  }
}
