/*
 * Writes a replacement storage into temporary files of a working folder, then moves them onto the
 * files they replace once the returned stream is closed. CommitFile handles one file: OpenWrite
 * creates a temp file and wraps its stream in a NotifyStream whose ClosingStream event calls
 * Commit, which moves the temp file over the matching file. SpannedCommitFile acts as the
 * ISpannedStorage of a StorageStream: each ChangeDisk starts a FilePair with its own temp file.
 * Its Commit then walks the pairs in the order they were added, letting the storage being rebuilt
 * pick each destination. m_writingFile is set only by OpenWrite, so the base Commit needs
 * OpenWrite first.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
  // A rebuilt storage is written to a working file; when the stream is closed, the working
  // file replaces the file it matches.
  internal class CommitFile
  {
    /// <summary>
    /// matchingFile is the file replaced on commit and alternateWorkingFolder is where the temp
    /// files are created; neither is checked for null here.
    /// </summary>
    public CommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      m_matchingFile = matchingFile;
      m_workingFolder = alternateWorkingFolder;
    }

    public AbstractFile MatchingFile
    {
      get
      {
        return m_matchingFile;
      }
    }

    protected AbstractFolder WorkingFolder
    {
      get
      {
        return m_workingFolder;
      }
    }

    /// <summary>
    /// Each call creates a new temp file and replaces m_writingFile, so only the file opened last
    /// is moved by Commit.
    /// </summary>
    public virtual Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      m_writingFile = m_workingFolder.CreateTempFile();

      return this.NotifyCommit( m_writingFile.OpenWrite( events, userData, overwrite, share, fileOptions ) );
    }

    /// <summary>
    /// Commit is hooked to the wrapped stream's closing, so closing the returned stream is what
    /// triggers the replacement.
    /// </summary>
    protected Stream NotifyCommit( Stream stream )
    {
      NotifyStream notifyStream = new NotifyStream( stream, null );
      notifyStream.ClosingStream += ( sender, args ) => this.Commit();
      return notifyStream;
    }

    protected virtual void Commit()
    {
      // The true argument lets the move overwrite the existing matching file.
      m_writingFile.MoveTo( m_matchingFile, true );
    }

    private AbstractFile m_matchingFile;
    private AbstractFolder m_workingFolder;
    private AbstractFile m_writingFile;
  }

  // A commit written as disks, each one to its own working file. The storage it rebuilds
  // tells where each disk goes once the whole storage is written.
  internal class SpannedCommitFile : CommitFile, ISpannedStorage
  {
    public SpannedCommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
      : base( matchingFile, alternateWorkingFolder )
    {
    }

    /// <summary>
    /// The storage's current StorageFile becomes the base MatchingFile, and diskNumber is the disk
    /// of the first pair.
    /// </summary>
    public SpannedCommitFile( FileSystemEventsSession session, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
      : base( storage.StorageFile, alternateWorkingFolder )
    {
      m_session = session;
      m_storage = storage;
      m_firstDisk = diskNumber;
    }

    public uint FirstCommitDiskNumber
    {
      get
      {
        return m_firstDisk;
      }
    }

    public uint LastDiskNumber
    {
      get
      {
        // Example: first disk 3 with two pairs gives 3 + 2 - 1 = 4. With first disk 0 and no
        // pairs, checked turns the unsigned underflow into an OverflowException.
        return checked( m_firstDisk + ( uint )m_pairs.Count - 1 );
      }
    }

    public override Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      // Starting the first disk before opening is needed because StorageFile reads the last pair
      // and throws while there is none.
      this.ChangeDisk( m_session, m_firstDisk, DiskRequiredReason.Updating );

      return this.NotifyCommit( new StorageStream( m_session, this, this.OpenStorageFileForWriting(), true ) );
    }

    protected override void Commit()
    {
      // The two hooks bracket the per-disk moves; this class leaves them empty for subclasses.
      this.OnSpannedCommitMovingWritingFiles( m_session, m_storage, m_pairs );

      foreach( FilePair pair in m_pairs )
      {
        this.OnSpannedCommitMovingWritingFile( m_session, m_storage, pair );
      }

      this.OnSpannedCommitMoveWritingFilesCompleted( m_session, m_storage, m_pairs );
    }

    protected virtual void OnSpannedCommitMovingWritingFiles( FileSystemEventsSession session, ISpannedStorage storage, IList<FilePair> matchingFiles )
    {
    }

    // Asks the storage for the file of the disk, then moves the written disk onto it.
    protected virtual void OnSpannedCommitMovingWritingFile( FileSystemEventsSession session, ISpannedStorage storage, FilePair pair )
    {
      // Without a storage, MatchingFile was already set by ChangeDisk to the base matching file;
      // with one, the storage is moved to the disk and its StorageFile becomes the destination.
      if( storage != null )
      {
        storage.ChangeDisk( session, pair.DiskNumber, DiskRequiredReason.Updating );
        pair.MatchingFile = storage.StorageFile;

        // The old disk may have been deleted through another instance of the same file.
        pair.MatchingFile.Refresh();
      }

      pair.WritingFile.MoveTo( pair.MatchingFile, true );
    }

    protected virtual void OnSpannedCommitMoveWritingFilesCompleted( FileSystemEventsSession session, ISpannedStorage storage, IList<FilePair> matchingFiles )
    {
    }

    #region ISpannedStorage Members

    public AbstractFile StorageFile
    {
      get
      {
        // Writes always go to the disk started most recently; with no pairs this throws
        // ArgumentOutOfRangeException.
        return m_pairs[ m_pairs.Count - 1 ].WritingFile;
      }
    }

    public ulong SplitSize
    {
      get
      {
        // 0 when built by the first constructor, which sets no storage.
        return ( m_storage == null ) ? 0 : m_storage.SplitSize;
      }
    }

    public bool AllowSpanning
    {
      get
      {
        return ( m_storage != null ) && m_storage.AllowSpanning;
      }
    }

    public uint CurrentDiskNumber
    {
      get
      {
        // The commit always writes its newest disk, so the current disk is the last one, which is
        // also why the three flags below return true.
        return this.LastDiskNumber;
      }
    }

    bool ISpannedStorage.IsOnLastDisk
    {
      get
      {
        return true;
      }
    }

    bool ISpannedStorage.HaveCurrentDiskNumber
    {
      get
      {
        return true;
      }
    }

    bool ISpannedStorage.HaveLastDiskNumber
    {
      get
      {
        return true;
      }
    }

    // Starts a new working file for the disk; a disk asked again replaces the ones from it on.
    public void ChangeDisk( FileSystemEventsSession session, uint diskNumber, DiskRequiredReason reason )
    {
      // Example: first disk 2, five pairs, disk 4 asked: index 2, so pairs for indexes 2 to 4 have
      // their temp files deleted and are removed, then a new pair for disk 4 is added. A disk
      // below the first makes the checked subtraction throw OverflowException.
      int index = checked( ( int )( diskNumber - m_firstDisk ) );

      if( index < m_pairs.Count )
      {
        for( int i = index; i < m_pairs.Count; i++ )
        {
          if( m_pairs[ i ].WritingFile.Exists )
            m_pairs[ i ].WritingFile.Delete();
        }

        m_pairs.RemoveRange( index, m_pairs.Count - index );
      }

      // Every call gets a new temp file, even for a disk asked again; reason is not used.
      FilePair pair = new FilePair( diskNumber, this.WorkingFolder.CreateTempFile() );

      // With a storage, MatchingFile stays null until the commit asks the storage for that disk's
      // file.
      if( m_storage == null )
        pair.MatchingFile = this.MatchingFile;

      m_pairs.Add( pair );
    }

    public Stream OpenStorageFileForWriting()
    {
      return this.StorageFile.OpenWrite( true );
    }

    public Stream OpenStorageFileForReading()
    {
      return this.StorageFile.OpenRead();
    }

    #endregion

    private FileSystemEventsSession m_session;
    private ISpannedStorage m_storage;
    private uint m_firstDisk;
    private List<FilePair> m_pairs = new List<FilePair>();
  }

  // A disk written by a SpannedCommitFile and the file it replaces.
  internal class FilePair
  {
    /// <summary>
    /// MatchingFile is left null here; ChangeDisk or the commit fills it in.
    /// </summary>
    public FilePair( uint diskNumber, AbstractFile writingFile )
    {
      this.DiskNumber = diskNumber;
      this.WritingFile = writingFile;
    }

    public uint DiskNumber;
    public AbstractFile WritingFile;
    public AbstractFile MatchingFile;
  }
}
