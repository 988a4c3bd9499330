/*
 * Signals a zip file whose internal structure cannot be parsed. Each constructor forwards to
 * ZipException, using the default text when no message is given, and can also pass along the
 * AbstractFile concerned and an inner exception.
 */
using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	/// <summary>
	/// An exception that is raised to indicate that a ZIP structure is invalid.
	/// </summary>
	public class InvalidZipStructureException : ZipException
	{
		private const string m_defaultMessage = "The internal structure of the zip file is invalid. The file may be corrupted, or it may not be a zip file.";

		public InvalidZipStructureException()
			: base( m_defaultMessage )
		{
		}

		public InvalidZipStructureException( string message )
			: base( message )
		{
		}

		public InvalidZipStructureException( AbstractFile zipFile )
			: base( m_defaultMessage, zipFile )
		{
		}

		public InvalidZipStructureException( string message, AbstractFile zipFile )
			: base( message, zipFile )
		{
		}
	
		/// <summary>
		/// Pairs the default text with the file and the exception that revealed the problem.
		/// </summary>
		public InvalidZipStructureException( AbstractFile zipFile, Exception inner )
			: base( m_defaultMessage, zipFile, inner )
		{
		}

		public InvalidZipStructureException( string message, AbstractFile zipFile, Exception inner )
			: base( message, zipFile, inner )
		{
		}
	}
}
