/*
 * Wraps a Windows directory path for the file system abstraction, calling Win32 APIs through the
 * "\\?\" long-path form computed by the base class. A directory exists only when the base
 * attribute query succeeds and the directory attribute is set. Name, Parent and Root come from
 * FullPath after trailing separators are stripped, and Create walks up through Parent so that
 * missing ancestors are made first. The three listing methods share one routine that runs
 * FindFirstFile/FindNextFile over "<dir>\*", skips "." and "..", and seeds each new info object
 * with its find record, so construction does not call Refresh for each entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Xceed.Utils.Win32;
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  internal class Win32DirectoryInfo : Win32FileSystemInfo, IDirectoryInfo
  {
    public Win32DirectoryInfo( string path )
      : base( path )
    { }

    internal Win32DirectoryInfo( string path, Win32FileAttributeData data )
      : base( path, data )
    { }

    public override bool Exists
    {
      get { return base.Exists && this.HasDirectoryAttribute; }
    }

    public override string Name
    {
      get
      {
        string path = this.FullPath;

        // Short paths such as "C:\" are returned whole, because trimming the separator and taking
        // a file name would leave no name.
        if( path.Length > 3 )
          return Win32Path.GetFileName( Win32DirectoryInfo.TrimDirSeparator( path ) );
        else
          return path;
      }
    }

    public IDirectoryInfo Parent
    {
      get
      {
        string path = this.FullPath;
        string root = Win32Path.GetPathRoot( path );
        string trimmedPath = Win32DirectoryInfo.TrimDirSeparator( path );

        // If the trimmed path is no longer than its root, the directory is a root and has no
        // parent. For example, "C:\" trims to "C:", which is shorter than its root "C:\".
        if( root.Length >= trimmedPath.Length )
          return null;

        return new Win32DirectoryInfo( Win32Path.GetDirectoryName( trimmedPath ) );
      }
    }

    public IDirectoryInfo Root
    {
      get
      {
        return new Win32DirectoryInfo( Win32Path.GetPathRoot( this.FullPath ) );
      }
    }

    /// <summary>
    /// The recursion through Parent creates ancestors top-down. It stops at a root, whose Parent is
    /// null, or at the first ancestor that already exists.
    /// </summary>
    public void Create()
    {
      if( !this.Exists )
      {
        IDirectoryInfo parent = this.Parent;

        if( parent != null )
          parent.Create();

        Win32FileApi.CreateDirectory( this.LongPath );
      }
    }

    public IDirectoryInfo[] GetDirectories()
    {
      return this.GetFileSystemInfosInternal<Win32DirectoryInfo>(
        delegate( Win32FindData data )
        {
          return ( data.FileAttributes & FileAttributes.Directory ) != 0;
        } );
    }

    public IFileInfo[] GetFiles()
    {
      return this.GetFileSystemInfosInternal<Win32FileInfo>(
        delegate( Win32FindData data )
        {
          return ( data.FileAttributes & FileAttributes.Directory ) == 0;
        } );
    }

    public IFileSystemInfo[] GetFileSystemInfos()
    {
      return this.GetFileSystemInfosInternal<Win32FileSystemInfo>( null );
    }

    public void MoveTo( string destDirName )
    {
      base.MoveTo( destDirName, MoveFileFlags.None );
    }

    public void Delete()
    {
      Win32FileApi.RemoveDirectory( this.LongPath );
    }

    private T[] GetFileSystemInfosInternal<T>( Predicate<Win32FindData> filter ) where T : Win32FileSystemInfo
    {
      // Trailing separators are removed so that appending "\*" and calling Path.Combine do not
      // produce a doubled separator.
      string longPath = Win32DirectoryInfo.TrimDirSeparator( this.LongPath );

      System.Collections.Generic.List<Win32FileSystemInfo> infos = new System.Collections.Generic.List<Win32FileSystemInfo>();
      Win32FindData? fileData;

      using( SafeFindHandle findHandle = Win32FileApi.FindFirstFile( Win32Path.GetLongPath( longPath ) + @"\*", out fileData ) )
      {
        while( fileData.HasValue )
        {
          Win32FindData data = fileData.Value;

          if( filter == null || filter( data ) )
          {
            string fileName = data.FileName;
            string fullFilePath = System.IO.Path.Combine( longPath, fileName );

            // Directory entries, including "." and "..", reach this branch. Those two are dropped,
            // so a listing never returns the directory itself or its parent.
            if( ( data.FileAttributes & FileAttributes.Directory ) != 0 )
            {
              if( fileName != "." && fileName != ".." )
              {
                infos.Add( new Win32DirectoryInfo( fullFilePath, new Win32FileAttributeData( data ) ) );
              }
            }
            else
            {
              infos.Add( new Win32FileInfo( fullFilePath, new Win32FileAttributeData( data ) ) );
            }
          }

          fileData = Win32FileApi.FindNextFile( findHandle );
        }
      }

      // Entries are gathered as the base type and cast to T at the end. Each caller's filter
      // ensures that every entry kept is of T's kind, and a null filter pairs with T being the
      // base type itself.
      Converter<Win32FileSystemInfo, T> converter = delegate( Win32FileSystemInfo d )
      {
        return ( T )d;
      };

      return Array.ConvertAll( infos.ToArray(), converter );
    }

    /// <summary>
    /// Directories are opened with backup semantics, which CreateFile requires for a directory
    /// handle. The handle asks only for attribute access, which is what the base class time setters
    /// need.
    /// </summary>
    override protected Microsoft.Win32.SafeHandles.SafeFileHandle GetFileAttributeHandle()
    {
      return
        Win32FileApi.CreateFile(
          this.LongPath,
          ExtendedFileAccess.ReadAttributes | ExtendedFileAccess.WriteAttributes,
          FileShare.Write | FileShare.Delete,
          FileMode.Open,
          ExtendedFileAttributes.BackupSemantics );
    }

    private static string TrimDirSeparator( string path )
    {
      return path.TrimEnd( Win32Path.DirectorySeparatorChar ).TrimEnd( Win32Path.AltDirectorySeparatorChar );
    }
  }
}
