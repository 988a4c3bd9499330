/*
 * Base for Windows file and directory infos. It holds the normalized full path and its long-path
 * form, both computed once at construction, plus a cached attribute record and an existence flag.
 * The path-only constructor loads the record through Refresh; the other constructor takes a record
 * from a directory listing and assumes the item exists. Exists queries attributes again on every
 * read but refreshes only the attribute bits of the cache, so times and size stay as last loaded.
 * The time setters check existence, open a handle through the subclass's GetFileAttributeHandle,
 * set one of the three times, then reload the record.
 */
using System;
using System.IO;

using Xceed.Utils.Win32;
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  internal abstract class Win32FileSystemInfo : IFileSystemInfo
  {
    protected Win32FileSystemInfo( string path )
    {
      // GetLongPath also returns the normalized full path through m_path, so both fields come from
      // one validation pass. An invalid path throws here.
      m_longPath = Win32Path.GetLongPath( path, out m_path );
      this.Refresh();
    }

    protected Win32FileSystemInfo( string path, Win32FileAttributeData data )
    {
      m_exists = true;
      m_longPath = Win32Path.GetLongPath( path, out m_path );
      m_data = data;
    }

    public abstract string Name
    {
      get;
    }

    protected abstract Microsoft.Win32.SafeHandles.SafeFileHandle GetFileAttributeHandle();

    #region Win32 file

    public virtual bool Exists
    {
      get
      {
        var attributes = Kernel32.GetFileAttributes( this.LongPath );
        // GetFileAttributes reports failure with all bits set, which is -1 when cast. Any other
        // value means the item exists, and its attributes replace the cached ones.
        if( m_exists = ( attributes != ( FileAttributes )( -1 ) ) ) // Ensure that the file/directory really exist
          m_data.FileAttributes = attributes;

        return m_exists;
      }
    }

    public FileAttributes Attributes
    {
      get
      {
        // Returns the same all-bits-set value that GetFileAttributes uses for failure, so callers
        // can test a missing item the same way.
        if( !this.Exists )
          return ( FileAttributes )( -1 );

        return m_data.FileAttributes;
      }

      set
      {
        this.EnsureExistance();
        Win32FileApi.SetFileAttributes( this.LongPath, value );
      }
    }

    public string FullName
    {
      get { return this.FullPath; }
    }

    public string FullPath
    {
      get { return m_path; }
    }

    public string LongPath
    {
      get { return m_longPath; }
    }
    #endregion

    #region Time Info
    public DateTime CreationTime
    {
      get { return this.CreationTimeUtc.ToLocalTime(); }
      set { this.CreationTimeUtc = value.ToUniversalTime(); }
    }

    public DateTime CreationTimeUtc
    {
      get
      {
        // A missing item reports DefaultUtcTime instead of throwing. Each read calls Exists, which
        // queries the attributes again.
        if( !this.Exists )
          return Win32FileSystemInfo.DefaultUtcTime;

        return m_data.CreationTime;
      }

      set
      {
        this.EnsureExistance();

        using( var handle = this.GetFileAttributeHandle() )
        {
          // Only the creation slot is passed; the null arguments leave the access and write times
          // untouched. The Refresh that follows reloads the record, so the getter returns the
          // value the file system stored.
          Win32FileApi.SetFileTime( handle, value, null, null );
        }

        this.Refresh();
      }
    }

    public DateTime LastWriteTime
    {
      get { return this.LastWriteTimeUtc.ToLocalTime(); }
      set { this.LastWriteTimeUtc = value.ToUniversalTime(); }
    }

    public DateTime LastWriteTimeUtc
    {
      get
      {
        if( !this.Exists )
          return Win32FileSystemInfo.DefaultUtcTime;

        return m_data.LastWriteTime;
      }

      set
      {
        this.EnsureExistance();
        using( var handle = this.GetFileAttributeHandle() )
        {
          Win32FileApi.SetFileTime( handle, null, null, value );
        }

        this.Refresh();
      }
    }

    public DateTime LastAccessTime
    {
      get { return this.LastAccessTimeUtc.ToLocalTime(); }
      set { this.LastAccessTimeUtc = value.ToUniversalTime(); }
    }

    public DateTime LastAccessTimeUtc
    {
      get
      {
        if( !this.Exists )
          return Win32FileSystemInfo.DefaultUtcTime;

        return m_data.LastAccessTime;
      }

      set
      {
        this.EnsureExistance();

        using( var handle = this.GetFileAttributeHandle() )
        {
          Win32FileApi.SetFileTime( handle, null, value, null );
        }

        this.Refresh();
      }
    }
    #endregion

    protected bool HasDirectoryAttribute
    {
      get { return this.HasFileAttributes( FileAttributes.Directory ); }
    }

    internal Win32FileAttributeData Data
    {
      get
      {
        if( !this.Exists )
          throw new FileNotFoundException( "File does not exist" );

        return m_data;
      }
    }

    /// <summary>
    /// Runs FindFirstFile on the path itself, not on a pattern, to read the reparse tag from the
    /// find record. A missing item yields no tags, that is 0.
    /// </summary>
    public ReparsePointTags ReparsePointTags
    {
      get
      {
        ReparsePointTags tags = 0;
        Win32FindData? data;

        using( var handle = Win32FileApi.FindFirstFile( m_longPath, out data ) )
        {
          if( data.HasValue )
            tags = ( ReparsePointTags )data.Value.ReparsePointTags;
        }

        return tags;
      }
    }

    public void Refresh()
    {
      m_exists = Win32FileApi.TryGetFileAttributesEx( m_longPath, out m_data );
    }

    /// <summary>
    /// Uses the cached m_exists without querying again. Every requested bit must be set: for
    /// example, asking for Directory|Hidden on a directory that is not hidden gives false.
    /// </summary>
    protected bool HasFileAttributes( FileAttributes fileAttributes )
    {
      // Need to apply the filter since attributes are a bit field
      return m_exists && ( ( m_data.FileAttributes & fileAttributes ) == fileAttributes );
    }

    protected void MoveTo( string destName, MoveFileFlags moveFlags )
    {
      if( destName == null )
        throw new ArgumentNullException( "destName" );

      // The destination goes through the same normalization and long-path prefixing as the source,
      // so long destinations work and invalid ones throw before anything moves.
      destName = Win32Path.GetLongPath( destName );

      Win32FileApi.MoveFileWithProgress( this.LongPath, destName, moveFlags, null, null );
      // The object still names the source path, so after a successful move Refresh marks it as not
      // existing.
      this.Refresh();
    }

    /// <summary>
    /// Refreshes first so the check sees the current state; Exists then queries the attributes once
    /// more.
    /// </summary>
    private void EnsureExistance()
    {
      this.Refresh();

      if( !this.Exists )
        throw new FileNotFoundException( "Current file system object does not exist" );
    }

    /// <summary>
    /// The Windows FILETIME epoch, which is what a zero file time converts to. The time getters
    /// return it for missing items.
    /// </summary>
    private static readonly DateTime DefaultUtcTime = new DateTime( 1601, 1, 1, 0, 0, 0, DateTimeKind.Utc );

    private string m_path;
    private string m_longPath;
    private Win32FileAttributeData m_data;
    private bool m_exists;
  }
}
