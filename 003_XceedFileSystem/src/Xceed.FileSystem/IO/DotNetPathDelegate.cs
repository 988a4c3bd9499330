/*
 * Implements IPathDelegate by taking both separator characters from Xceed.Utils.Paths.Path and
 * passing every other path operation to System.IO.Path. The exception is trimming, which is done
 * by this class's own TrimWindows.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.IO
{
	/// <summary>
	/// Represents an IPathDelegate that emulates the .Net Framework's Path class.
	/// </summary>
	public class DotNetPathDelegate : IPathDelegate
	{
		public char AltDirectorySeparatorChar
		{
			get
			{
				return Xceed.Utils.Paths.Path.AltDirectorySeparatorChar;
			}
		}

		public char DirectorySeparatorChar
		{
			get
			{
				return Xceed.Utils.Paths.Path.DirectorySeparatorChar;
			}
		}

		public string Trim( string path )
		{
			return TrimWindows( path );
		}

		/// <summary>
		/// Trims in two passes: spaces from both ends, then trailing dots and spaces if more than
		/// one character is left. For example, "  name. " becomes "name." and then "name", while "
		/// . " becomes "." and is kept because its length is 1.
		/// </summary>
		public static string TrimWindows( string path )
		{
			path = path.Trim( DotNetPathDelegate.WindowsWhitespace );
			if( path.Length > 1 )
				path = path.TrimEnd( DotNetPathDelegate.WindowsTrailingWhitespace );

			return path;
		}

		public string GetFullPath( string path )
		{
			return Path.GetFullPath( path );
		}

		public string GetFileName( string path )
		{
			return Path.GetFileName( path );
		}

		public bool IsPathRooted( string path )
		{
			return Path.IsPathRooted( path );
		}

		public string GetPathRoot( string path )
		{
			return Path.GetPathRoot( path );
		}

		public string GetDirectoryName( string path )
		{
			return Path.GetDirectoryName( path );
		}

		public string Combine( string path1, string path2 )
		{
			return Path.Combine( path1, path2 );
		}

		public static readonly char[] WindowsWhitespace = { ' ' };
		public static readonly char[] WindowsTrailingWhitespace = { '.', ' ' };
	}
}
