/*
 * Splits path strings into directory, file name, base name and extension by plain string search on
 * the platform's primary separator. The alternate separator is exposed as a field, but none of
 * these methods use it. The file-name helper feeds both extension helpers, so a trailing separator
 * always means an empty file name for them. The static constructor fills the separator fields and
 * the "." and ".." strings once from System.IO.Path.
 */
using System.IO;

namespace Xceed.Utils.Paths
{
  internal static class Path
  {
    #region Constructors

    static Path()
    {
      DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
      DirectorySeparatorString = DirectorySeparatorChar.ToString();

      AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;
      AltDirectorySeparatorString = AltDirectorySeparatorChar.ToString();

      CurrentFolder = ".";
      ParentFolder = "..";

      CurrentFolderWithSeparator =
        "." + System.IO.Path.DirectorySeparatorChar;
      ParentFolderWithSeparator =
        ".." + System.IO.Path.DirectorySeparatorChar;
    }

    #endregion Constructors

    public static char DirectorySeparatorChar;
    public static string DirectorySeparatorString;

    public static char AltDirectorySeparatorChar;
    public static string AltDirectorySeparatorString;

    public static string CurrentFolder;
    public static string ParentFolder;
    public static string CurrentFolderWithSeparator;
    public static string ParentFolderWithSeparator;

    #region Public Methods

    /// <summary>
    /// A separator at index 0 counts as none, so a path whose only separator leads gives an empty
    /// directory; with '\' as the separator, "a\b\c.txt" gives "a\b", with no trailing separator.
    /// </summary>
    public static string GetDirectoryNameSimple( string path )
    {
      if( string.IsNullOrEmpty( path ) == true )
        return ( string.Empty );

      string directoryName;

      int sepIndex;

      if( ( sepIndex = path.LastIndexOf( DirectorySeparatorChar ) ) > 0 )
      {
        directoryName = path.Substring( 0, sepIndex );
      }
      else
      {
        directoryName = string.Empty;
      }

      return ( directoryName );
    }

    public static string GetFileNameSimple( this string path )
    {
      if( string.IsNullOrEmpty( path ) == true )
        return ( string.Empty );

      string fileName;

      int sepIndex;

      // With '\' as the separator, "a\b\c.txt" gives "c.txt", "a\b\" gives an empty name because
      // the separator is the last character, and a path with no separator is returned whole.
      if( ( sepIndex = path.LastIndexOf( DirectorySeparatorChar ) ) >= 0 )
      {
        if( ( path.Length - sepIndex ) > 1 )
        {
          fileName = path.Substring( sepIndex + 1 );
        }
        else
        {
          fileName = string.Empty;
        }
      }
      else
      {
        fileName = path;
      }

      return ( fileName );
    }

    public static string GetFileNameWithoutExtensionSimple( string path )
    {
      string fileName = string.Empty;

      fileName = GetFileNameSimple( path );

      int extensionIndex;

      // The last dot wins, so "arc.tar.gz" gives "arc.tar" and ".txt" gives an empty string.
      if( ( extensionIndex = fileName.LastIndexOf( '.' ) ) >= 0 )
      {
        fileName = fileName.Substring( 0, extensionIndex );
      }

      return ( fileName );
    }

    public static string GetExtensionSimple( string path )
    {
      var fileName = GetFileNameSimple( path );

      int extensionIndex;

      if( ( extensionIndex = fileName.LastIndexOf( '.' ) ) >= 0 )
      {
        // A trailing dot counts as no extension: "c." gives an empty string, while "c.txt" gives
        // ".txt" including its dot.
        if( ( fileName.Length - extensionIndex ) > 1 )
        {
          fileName = fileName.Substring( extensionIndex );
        }
        else
        {
          fileName = string.Empty;
        }
      }
      else
      {
        fileName = string.Empty;
      }

      return ( fileName );
    }

    #endregion Public Methods
  }
}
