/*
 * A disk folder that keeps its children on the Windows I/O handler. FileType and FolderType report
 * the Windows subclasses, and every factory override passes this folder's IOHandler on. As a
 * result, children never construct a fresh handler or repeat its license check.
 */
using System;

using Xceed.FileSystem;
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  public class WindowsDiskFolder : DiskFolder
  {
    public WindowsDiskFolder( string folderName )
      : this( FileSystemEvents.Empty, null, folderName )
    { }

    public WindowsDiskFolder( FileSystemEvents events, object userData, string folderName )
      : this( events, userData, folderName, new Win32IOHandler() )
    { }

    internal WindowsDiskFolder( IDirectoryInfo info, IIOHandler ioHandler )
      : base( info, ioHandler )
    { }

    internal WindowsDiskFolder( FileSystemEvents events, object userData, string folderName, IIOHandler ioHandler )
      : base( events, userData, folderName, ioHandler )
    { }

    /// <summary>
    /// Reports the subclass used for files, which matches what CreateFileInstance builds.
    /// </summary>
    protected override Type FileType
    {
      get { return typeof( WindowsDiskFile ); }
    }

    protected override Type FolderType
    {
      get { return typeof( WindowsDiskFolder ); }
    }

    /// <summary>
    /// Children reuse this folder's handler instead of creating their own, so the license check in
    /// the handler's constructor is not repeated for each child.
    /// </summary>
    protected override DiskFile CreateFileInstance( FileSystemEvents events, object userData, string fileName )
    {
      return new WindowsDiskFile( events, userData, fileName, this.IOHandler );
    }

    protected override DiskFile CreateFileInstance( IFileInfo fileInfo )
    {
      return new WindowsDiskFile( fileInfo, this.IOHandler );
    }

    protected override DiskFolder CreateFolderInstance( FileSystemEvents events, object userData, string folderName )
    {
      return new WindowsDiskFolder( events, userData, folderName, this.IOHandler );
    }

    protected override DiskFolder CreateFolderInstance( IDirectoryInfo directoryInfo )
    {
      return new WindowsDiskFolder( directoryInfo, this.IOHandler );
    }
  }
}
