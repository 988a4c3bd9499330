using System;

namespace Xceed.Zip
{
	/// <summary>
  /// The exception that is raised when an error occurs while using the QuickZip class.
	/// </summary>
  public class QuickZipException : ApplicationException
	{
    /// <summary>
    /// Initializes a new instance of the <see cref="T:QuickZipException"/> class.
    /// </summary>
    /// <param name="message">A <see cref="T:System.String"/> containing the error message.</param>
    public QuickZipException( string message )
      : base( message )
    {
    }

    /// <summary>
    /// Initializes a new instance of the QuickZipException class.
    /// </summary>
    /// <param name="message">A System.String containing the error message.</param>
    /// <param name="inner">The base Exception that has been handled.</param>
    public QuickZipException( string message, Exception inner )
      : base( message, inner )
    {
    }
	}
}
