/*
 * Exception for ZipReader errors, optionally wrapping the inner exception that caused it.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  public class ZipReaderException : Exception
  {
    public ZipReaderException( string message )
      : base( message )
    {
    }

    public ZipReaderException( string message, Exception inner )
      : base( message, inner )
    {
    }
  }
}
