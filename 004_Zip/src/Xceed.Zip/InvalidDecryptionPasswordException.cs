using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
	/// <summary>
	/// An exception that is raised when a provided decryption password is found to be
	/// invalid, while reading a zip file.
	/// </summary>
	public class InvalidDecryptionPasswordException : ZipException
	{
		/// <summary>
		/// Used by every constructor that takes no message argument.
		/// </summary>
		private const string m_defaultMessage = "The data could not be decrypted with the supplied decryption password.";

		public InvalidDecryptionPasswordException()
			: base( m_defaultMessage )
		{
		}

		public InvalidDecryptionPasswordException( string message )
			: base( message )
		{
		}

		/// <summary>
		/// The zip file is handed to ZipException so callers can tell which archive failed to
		/// decrypt.
		/// </summary>
		public InvalidDecryptionPasswordException( AbstractFile zipFile )
			: base( m_defaultMessage, zipFile )
		{
		}

		public InvalidDecryptionPasswordException( string message, AbstractFile zipFile )
			: base( message, zipFile )
		{
		}

		public InvalidDecryptionPasswordException( AbstractFile zipFile, Exception inner )
			: base( m_defaultMessage, zipFile, inner )
		{
		}

		public InvalidDecryptionPasswordException( string message, AbstractFile zipFile, Exception inner )
			: base( message, zipFile, inner )
		{
		}
	}
}
