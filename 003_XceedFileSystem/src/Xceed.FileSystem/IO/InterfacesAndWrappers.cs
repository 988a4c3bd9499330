/*
 * Abstractions over paths, files and folders that let the disk items run on something other than
 * System.IO, with DotNetIOHandler as the System.IO implementation. IIOHandler hands out a path
 * delegate and creates file and directory infos. The wrapper classes adapt
 * System.IO.FileSystemInfo and FileInfo to these interfaces, and FileInfoWrapper instances are
 * made through ConvertFile. Infos cache their state, so callers call Refresh before trusting
 * Exists, attributes or dates.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.IO
{
  public interface IPathDelegate
  {
    char AltDirectorySeparatorChar { get; }

    char DirectorySeparatorChar { get; }

    string Trim( string path );

    string GetFullPath( string path );

    string GetFileName( string path );

    bool IsPathRooted( string path );

    string GetPathRoot( string path );

    string GetDirectoryName( string path );

    string Combine( string path1, string path2 );
  }

  public interface IIOHandler
  {
    IPathDelegate Path { get; }

    IFileInfo NewFileInfo( string filePath );

    IDirectoryInfo NewDirectoryInfo( string dirPath );
  }

  public interface IFileSystemInfo
  {
    string Name { get; }

    string FullName { get; }

    bool Exists { get; }

    FileAttributes Attributes { get; set; }

    DateTime CreationTime { get; set; }

    DateTime LastWriteTime { get; set; }

    DateTime LastAccessTime { get; set; }

    ReparsePointTags ReparsePointTags { get; }

    void Refresh();
  }

  public interface IFileInfo : IFileSystemInfo
  {
    IDirectoryInfo Directory { get; }

    long Length { get; }

    void MoveTo( string destFileName );

    void Delete();

    FileStream Create();

    FileStream Open( FileMode mode, FileAccess access, FileShare share );

    FileStream Open( FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions fileOptions );
  }

  public interface IDirectoryInfo : IFileSystemInfo
  {
    IDirectoryInfo Parent { get; }

    IDirectoryInfo Root { get; }

    void Create();

    IDirectoryInfo[] GetDirectories();

    IFileInfo[] GetFiles();

    IFileSystemInfo[] GetFileSystemInfos();

    void MoveTo( string destDirName );

    void Delete();
  }

  // The default IIOHandler: disk items through System.IO.
  internal class DotNetIOHandler : IIOHandler
  {
    /// <summary>
    /// Shared instance; each handler owns one path delegate, created together with it.
    /// </summary>
    public static readonly DotNetIOHandler Instance = new DotNetIOHandler();

    public IPathDelegate Path
    {
      get { return m_path; }
    }

    public IFileInfo NewFileInfo( string filePath )
    {
      // Each call builds a new info, so infos from separate calls cache their state independently.
      return FileInfoWrapper.ConvertFile( new System.IO.FileInfo( filePath ) );
    }

    public IDirectoryInfo NewDirectoryInfo( string dirPath )
    {
      return DirectoryInfoWrapper.ConvertDir( new System.IO.DirectoryInfo( dirPath ) );
    }

    private IPathDelegate m_path = new DotNetPathDelegate();
  }

  /// <summary>
  /// Forwards each member to the wrapped System.IO info, including its cached values.
  /// </summary>
  internal class FileSystemInfoWrapper : IFileSystemInfo
  {
    protected FileSystemInfoWrapper( System.IO.FileSystemInfo info )
    {
      m_info = info;
    }

    public string Name
    {
      get { return m_info.Name; }
    }

    public string FullName
    {
      get { return m_info.FullName; }
    }

    public bool Exists
    {
      get { return m_info.Exists; }
    }

    public FileAttributes Attributes
    {
      get { return m_info.Attributes; }
      set { m_info.Attributes = value; }
    }

    public DateTime CreationTime
    {
      get { return m_info.CreationTime; }
      set { m_info.CreationTime = value; }
    }

    public DateTime LastWriteTime
    {
      get { return m_info.LastWriteTime; }
      set { m_info.LastWriteTime = value; }
    }

    public DateTime LastAccessTime
    {
      get { return m_info.LastAccessTime; }
      set { m_info.LastAccessTime = value; }
    }

    // System.IO names no reparse tag; the links it knows (symbolic links, junctions) are name surrogates.
    public ReparsePointTags ReparsePointTags
    {
      // A non-null LinkTarget marks the entry as a link.
      get { return ( m_info.LinkTarget != null ) ? ReparsePointTags.ReparseTagNameSurrogate : ReparsePointTags.None; }
    }

    public void Refresh()
    {
      m_info.Refresh();
    }

    /// <summary>
    /// Anything that is not a FileInfo is passed on as a DirectoryInfo through an as cast.
    /// </summary>
    internal static IFileSystemInfo ConvertFileSystemInfo( System.IO.FileSystemInfo info )
    {
      System.IO.FileInfo fileInfo = info as System.IO.FileInfo;

      if( fileInfo != null )
        return FileInfoWrapper.ConvertFile( fileInfo );

      return DirectoryInfoWrapper.ConvertDir( info as System.IO.DirectoryInfo );
    }

    private System.IO.FileSystemInfo m_info;
  }

  internal class FileInfoWrapper : FileSystemInfoWrapper, IFileInfo
  {
    private FileInfoWrapper( System.IO.FileInfo fileInfo ) : base( fileInfo )
    {
      m_fileInfo = fileInfo;
    }

    public IDirectoryInfo Directory
    {
      get { return DirectoryInfoWrapper.ConvertDir( m_fileInfo.Directory ); }
    }

    public long Length
    {
      get { return m_fileInfo.Length; }
    }

    // File.Move rather than FileInfo.MoveTo, which would point this info at the destination.
    public void MoveTo( string destFileName )
    {
      File.Move( m_fileInfo.FullName, destFileName );
      // Refreshes so this info, still at the old path, now reports the file as gone.
      m_fileInfo.Refresh();
    }

    public void Delete()
    {
      m_fileInfo.Delete();
    }

    public FileStream Create()
    {
      return m_fileInfo.Create();
    }

    public FileStream Open( FileMode mode, FileAccess access, FileShare share )
    {
      return m_fileInfo.Open( mode, access, share );
    }

    /// <summary>
    /// Opens by full path through a FileStream so a buffer size and file options can be given,
    /// which FileInfo.Open does not take.
    /// </summary>
    public FileStream Open( FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions fileOptions )
    {
      return new FileStream( m_fileInfo.FullName, mode, access, share, bufferSize, fileOptions );
    }

    /// <summary>
    /// A null info gives null instead of a wrapper.
    /// </summary>
    internal static IFileInfo ConvertFile( System.IO.FileInfo fileInfo )
    {
      if( fileInfo == null )
        return null;

      return new FileInfoWrapper( fileInfo );
    }

    private System.IO.FileInfo m_fileInfo;
  }
}
