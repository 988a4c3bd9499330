/*
 * Adapts the static Win32Path helpers to IPathDelegate so the shared code can be given a path
 * object. Every member forwards unchanged except Trim, which uses the Windows trimming of the .NET
 * path delegate.
 */
using Xceed.FileSystem.IO;

namespace Xceed.FileSystem.Windows
{
  internal class Win32PathDelegate : IPathDelegate
  {
    public char AltDirectorySeparatorChar
    {
      get { return Win32Path.AltDirectorySeparatorChar; }
    }

    public char DirectorySeparatorChar
    {
      get { return Win32Path.DirectorySeparatorChar; }
    }

    public string Trim( string path )
    {
      return DotNetPathDelegate.TrimWindows( path );
    }

    /// <summary>
    /// Throws for null, for "." or ".." segments left after normalization, and for invalid
    /// characters, as Win32Path.GetFullPath does.
    /// </summary>
    public string GetFullPath( string path )
    {
      return Win32Path.GetFullPath( path );
    }

    public string GetFileName( string path )
    {
      return Win32Path.GetFileName( path );
    }

    public bool IsPathRooted( string path )
    {
      return Win32Path.IsPathRooted( path );
    }

    public string GetPathRoot( string path )
    {
      return Win32Path.GetPathRoot( path );
    }

    public string GetDirectoryName( string path )
    {
      return Win32Path.GetDirectoryName( path );
    }

    public string Combine( string path1, string path2 )
    {
      return Win32Path.Combine( path1, path2 );
    }
  }
}
