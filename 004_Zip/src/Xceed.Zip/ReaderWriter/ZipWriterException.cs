/*
 * Exception for ZipWriter errors, optionally wrapping the inner exception that caused it.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  public class ZipWriterException : Exception
  {
    public ZipWriterException( string message )
      : base( message )
    {
    }

    public ZipWriterException( string message, Exception inner )
      : base( message, inner )
    {
    }
  }
}
