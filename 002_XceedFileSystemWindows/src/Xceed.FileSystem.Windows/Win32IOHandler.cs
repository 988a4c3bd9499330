/*
 * Factory that the shared file system code uses to get Windows path helpers and file or directory
 * info objects. Constructing one first verifies licensing, which creates an unlicensed entry if
 * none exists.
 */
using Xceed.Utils.Win32;
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  public class Win32IOHandler : IIOHandler
  {
    public Win32IOHandler()
    {
      Licenser.VerifyLicense();
    }

    public IPathDelegate Path
    {
      get { return m_pathDelegate; }
    }

    public IFileInfo NewFileInfo( string filePath )
    {
      return new Win32FileInfo( filePath );
    }

    public IDirectoryInfo NewDirectoryInfo( string dirPath )
    {
      return new Win32DirectoryInfo( dirPath );
    }

    private IPathDelegate m_pathDelegate = new Win32PathDelegate();
  }
}
