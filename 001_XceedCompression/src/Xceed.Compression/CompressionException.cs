/*
 * The exception thrown for engine failures and invalid or cut-short compressed data; the internal
 * variant wraps an unexpected exception under a fixed message.
 */
using System;

namespace Xceed.Compression
{
  public class CompressionException : Exception
  {
    public CompressionException( string message )
      : base( message )
    {
    }

    public CompressionException( string message, Exception innerException )
      : base( message, innerException )
    {
    }
  }

  internal class CompressionInternalException : CompressionException
  {
    public CompressionInternalException( Exception innerException )
      : base( "An internal error occurred in the compression engine.", innerException )
    {
    }
  }
}
