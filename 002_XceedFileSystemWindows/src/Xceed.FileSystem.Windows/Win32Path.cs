using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xceed.FileSystem.Windows
{
  /// <summary>
  /// Path handling for Win32 calls that use \\?\ prefixes, which Windows passes on without
  /// normalizing.
  /// </summary>
  internal static class Win32Path
  {
    #region Private fields
    // The path normalization by Windows
    // For path > 260
    //  If a path is not prefixed, depending on the API used
    //   - Only the short path works (e.g. WinApi->Move/Copy)
    //   - The path is divided in multiple accepted path (e.g. .Net API)
    // If the path are > 260
    //  - With the prefix "\\?\" then the '.' and '..' are not normalized When present only the short path works
    //                        '/' (a valid separator if the path is prefixed) are not change to '\' (valid separator) so the path is viewed as a part of the file name.

    public static readonly char AltDirectorySeparatorChar = Path.AltDirectorySeparatorChar;
    public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
    /// <summary>
    /// LongUncPathPrefix also starts with this prefix, so the UNC form must be tested first.
    /// </summary>
    private static readonly string LongPathPrefix = @"\\?\";
    private static readonly string LongUncPathPrefix = @"\\?\UNC\";
    internal static readonly ICollection<char> InvalidFileChars = new HashSet<char>( Path.GetInvalidFileNameChars() );
    #endregion

    public static string GetFullPath( string path )
    {
      if( path == null )
        throw new ArgumentNullException( "path" );

      // Remove the long path prefix asking for a long path.
      string fullPath = Win32Path.TrimLongPathPrefixes( Win32FileApi.GetFullPathName( path ) );

      // If non-prefixed path is normalized by win32 API
      // '.' and '..' are considered invalid file name
      if( fullPath.Contains( @".\" ) )
        throw new NotSupportedException( "The given path's format is not supported" );

      // Each name after the root is checked; a UNC root's server and share names are checked too.
      Win32Path.CheckInvalidPathChars( fullPath, false );

      // Return a none prefixed path.
      return fullPath;
    }

    public static string GetLongPath( string path )
    {
      string fullPath;
      return Win32Path.GetLongPath( path, out fullPath );
    }

    public static string GetLongPath( string path, out string fullPath )
    {
      fullPath = Win32Path.GetFullPath( path );

      // C:\a becomes \\?\C:\a; \\srv\share\a becomes \\?\UNC\srv\share\a.
      if( fullPath.Length < 2 || !Win32Path.IsDirSeparator( fullPath[ 0 ] ) || !Win32Path.IsDirSeparator( fullPath[ 1 ] ) )
      {
        // if the path is absolute then it has X:\ or \\ , then is not a unc path
        return LongPathPrefix + fullPath;
      }

      return LongUncPathPrefix + fullPath.Substring( 2 );
    }

    public static string GetFileName( string path )
    {
      return Path.GetFileName( path );
    }

    public static bool IsPathRooted( string path )
    {
      return Win32Path.GetPathRootInternal( path, false ).Length > 0;
    }

    public static string GetPathRoot( string path )
    {
      return Win32Path.GetPathRootInternal( path, false );
    }

    public static string Combine( string path1, string path2 )
    {
      return Path.Combine( path1, path2 );
    }

    public static string GetDirectoryName( string path )
    {
      if( path == null )
        return null;

      string fileName = Path.GetFileName( path );
      // For "C:\a\b.txt" the name is "b.txt", leaving "C:\a\". That is longer than the root "C:\",
      // so it loses the separator: "C:\a".
      string directoryName = path.Substring( 0, path.Length - fileName.Length );
      // A root keeps its separator: "C:\" is the drive's root, "C:" its current folder.
      return ( directoryName.Length > Win32Path.GetPathRoot( path ).Length ) ? directoryName.TrimEnd( new char[] { '\\', '/' } ) : directoryName;
    }

    /// <summary>
    /// The root is "\" for a rooted path, "\\srv\share" for UNC, "C:" or "C:\" for a drive, and
    /// empty otherwise. It is cut from the original path, so a long prefix stays on it.
    /// </summary>
    private static string GetPathRootInternal( string path, bool checkForInvalidChars )
    {
      string normalizedPath = Win32Path.CheckInvalidPrefixes( path );
      bool isUnc = false;
      int rootLength = 0;

      if( normalizedPath.Length > 0 && Win32Path.IsDirSeparator( normalizedPath[ 0 ] ) )
      {
        rootLength = 1;
        if( normalizedPath.Length > 1 && Win32Path.IsDirSeparator( normalizedPath[ 1 ] ) )
        {
          // Is UNC
          int nextSeparator = Win32Path.GetNextSeparatorIndex( normalizedPath, rootLength + 1 );
          // An empty server name, as in "\\\x", throws. So does a missing share, as in "\\srv",
          // where the search starts past the end.
          if( nextSeparator - rootLength < 2 )
            throw new ArgumentException( "UNC path should have the follow format \\\\server\\share" );

          rootLength = nextSeparator;
          int shareSeparator = Win32Path.GetNextSeparatorIndex( normalizedPath, rootLength + 1 );
          if( shareSeparator - rootLength < 2 )
            throw new ArgumentException( "UNC path should have the follow format \\\\server\\share" );

          rootLength = shareSeparator;

          isUnc = true;
        }
      }
      else if( normalizedPath.Length > 1 && Char.IsLetter( normalizedPath, 0 ) && normalizedPath[ 1 ] == ':' )
      {
        // X:[\]
        rootLength = 2;
        if( normalizedPath.Length > 2 && Win32Path.IsDirSeparator( normalizedPath[ 2 ] ) )
        {
          rootLength = 3;
        }
      }

      string root = normalizedPath.Substring( 0, rootLength );
      // Only a UNC root's server and share names are checked here.
      if( checkForInvalidChars & isUnc )
      {
        Win32Path.CheckInvalidPathChars( root.Substring( 2 ), true );
      }

      // path.Length - normalizedPath.Length is the prefix length: "\\?\C:\a" gives 4 + 3, so
      // "\\?\C:\".
      return path.Substring( 0, path.Length - normalizedPath.Length + rootLength );
    }

    private static string CheckInvalidPrefixes( string path )
    {
      string normalized = path.Replace( '/', '\\' );
      // A doubled separator past the start, as in "C:\a\\b", throws; at the start it marks UNC.
      if( normalized.LastIndexOf( @"\\" ) > 0 )
        throw new ArgumentException( "Invalid path format", "path" );

      // The \\.\ device namespace is rejected.
      if( normalized.StartsWith( @"\\.\" ) )
        throw new NotSupportedException( "Device namespace not supported" );

      normalized = Win32Path.TrimLongPathPrefixes( normalized );

      // The provided path could be unnormalized, then, we need to remove the same number of chars the previous function removed.
      return path.Substring( path.Length - normalized.Length );
    }

    private static void CheckInvalidPathChars( string path, bool rootRemoved )
    {
      if( !rootRemoved )
      {
        // The root and one following separator are removed so only names remain.
        path = path.Substring( Win32Path.GetPathRootInternal( path, true ).Length );
        if( path.Length > 0 && Win32Path.IsDirSeparator( path[ 0 ] ) )
          path = path.Substring( 1 );
      }

      int nameStart = 0;
      while( nameStart < path.Length )
      {
        int nextSeparator = Win32Path.GetNextSeparatorIndex( path, nameStart );
        int fileNameLength = nextSeparator - nameStart;
        // An empty name between two separators throws. A trailing separator just ends the loop.
        if( fileNameLength == 0 )
          throw new ArgumentException( "Invalid path format" );

        Win32Path.CheckInvalidFileChar( path.Substring( nameStart, fileNameLength ) );
        nameStart = nextSeparator + 1;
      }
    }

    private static void CheckInvalidFileChar( string fileName )
    {
      foreach( var c in fileName )
      {
        if( Win32Path.InvalidFileChars.Contains( c ) )
          throw new NotSupportedException( "path contain invalid chars" );
      }
    }

    private static string TrimLongPathPrefixes( string path )
    {
      // The UNC prefix is tested first since it also starts with LongPathPrefix. "\\?\UNC\srv\s"
      // becomes "\\srv\s".
      if( path.StartsWith( Win32Path.LongUncPathPrefix ) ) // Remove the unc prefix
      {
        path = @"\\" + path.Substring( Win32Path.LongUncPathPrefix.Length );
      }
      else if( path.StartsWith( Win32Path.LongPathPrefix ) ) // Remove the long path prefix
      {
        path = path.Substring( Win32Path.LongPathPrefix.Length );
      }

      return path;
    }

    private static int GetNextSeparatorIndex( string path, int startIndex )
    {
      // A start at or past the end is returned unchanged; otherwise the result is path.Length when
      // no separator follows.
      while( startIndex < path.Length && !Win32Path.IsDirSeparator( path[ startIndex ] ) )
        startIndex++;

      return startIndex;
    }

    /// <summary>
    /// Both '\' and '/' count, since Win32 accepts either in an unprefixed path.
    /// </summary>
    private static bool IsDirSeparator( char c )
    {
      return ( c == '\\' || c == '/' );
    }
  }
}
