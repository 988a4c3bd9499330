/*
 * A disk file whose I/O goes through Win32IOHandler. The public constructors create a new handler.
 * The internal constructors take the caller's handler, so that folders built through the factory
 * overrides share that same handler instance.
 */
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  public class WindowsDiskFile : DiskFile
  {
    public WindowsDiskFile( string fileName )
      : this( FileSystemEvents.Empty, null, fileName )
    { }

    public WindowsDiskFile( FileSystemEvents events, object userData, string fileName )
      : this( events, userData, fileName, new Win32IOHandler() )
    { }

    internal WindowsDiskFile( IFileInfo info, IIOHandler ioHandler )
      : base( info, ioHandler )
    { }

    internal WindowsDiskFile( FileSystemEvents events, object userData, string fileName, IIOHandler ioHandler )
      : base( events, userData, fileName, ioHandler )
    { }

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
