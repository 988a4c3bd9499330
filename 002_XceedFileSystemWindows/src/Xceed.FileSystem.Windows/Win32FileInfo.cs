/*
 * Represents a Windows file for the file system abstraction; it exists only when attributes are
 * found and the directory flag is clear. Length and the directory accessors read the cached
 * attribute record and FullPath. Create and both Open overloads wrap a Win32 CreateFile handle,
 * opened on LongPath, in a FileStream. MoveTo lets the move fall back to a copy, unlike the
 * directory version.
 */
using System;
using System.IO;

using Xceed.Utils.Win32;
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  internal class Win32FileInfo : Win32FileSystemInfo, IFileInfo
  {
    public Win32FileInfo( string path )
      : base( path )
    { }

    internal Win32FileInfo( string path, Win32FileAttributeData data )
      : base( path, data )
    { }

    public string DirectoryName
    {
      get { return Win32Path.GetDirectoryName( this.FullPath ); }
    }

    public IDirectoryInfo Directory
    {
      get
      {
        string dirName = this.DirectoryName;
        if( dirName == null )
          return null;

        return new Win32DirectoryInfo( dirName );
      }
    }

    public override bool Exists
    {
      get { return base.Exists && !this.HasDirectoryAttribute; }
    }

    public Int64 Length
    {
      // Data re-checks existence and throws FileNotFoundException if the file is gone. The size
      // itself comes from the record last loaded by Refresh or taken from a find entry.
      get { return this.Data.FileSize; }
    }

    public override string Name
    {
      get { return Win32Path.GetFileName( this.FullPath ); }
    }

    public void MoveTo( string destFileName )
    {
      base.MoveTo( destFileName, MoveFileFlags.CopyAllowed );
    }

    public void Delete()
    {
      Win32FileApi.DeleteFileIfExist( this.LongPath );
    }

    public FileStream Create()
    {
      return new FileStream(
        Win32FileApi.CreateFile( this.LongPath, FileAccess.ReadWrite, FileShare.None, FileMode.Create ),
        FileAccess.ReadWrite );
    }

    public FileStream Open( FileMode mode, FileAccess access, FileShare share )
    {
      return new FileStream(
        Win32FileApi.CreateFile( this.LongPath, access, share, mode ),
        access );
    }

    public FileStream Open( FileMode mode, FileAccess access, FileShare share, Int32 bufferSize, FileOptions fileOptions )
    {
      // FileOptions bits are reinterpreted directly as CreateFile flags. OpenNoRecall is added so
      // that opening does not recall data held in remote storage.
      ExtendedFileAttributes extendedFileAttributes = ( ExtendedFileAttributes )fileOptions;
      extendedFileAttributes |= ExtendedFileAttributes.OpenNoRecall;

      var fileHandle = Win32FileApi.CreateFile( this.LongPath, ( ExtendedFileAccess )access, share, mode, extendedFileAttributes );

      // FileStream must be told whether the handle was opened overlapped, so the Overlapped bit
      // left after the cast selects async mode.
      bool isAsync = ( extendedFileAttributes & ExtendedFileAttributes.Overlapped ) == ExtendedFileAttributes.Overlapped;
      return new FileStream( fileHandle, access, bufferSize, isAsync );
    }

    /// <summary>
    /// Unlike the directory override, this one opens with data access and normal attributes and
    /// also shares reading. The handle serves the base class time setters.
    /// </summary>
    override protected Microsoft.Win32.SafeHandles.SafeFileHandle GetFileAttributeHandle()
    {
      return
        Win32FileApi.CreateFile(
          this.LongPath,
          ExtendedFileAccess.ReadData | ExtendedFileAccess.WriteData | ExtendedFileAccess.ReadAttributes | ExtendedFileAccess.WriteAttributes,
          FileShare.Read | FileShare.Write | FileShare.Delete,
          FileMode.Open,
          ExtendedFileAttributes.Normal );
    }
  }
}
