/*
 * Adapts a Stream to ISequentialWriteStream and closes that stream on Dispose.
 */
using System;
using System.IO;

namespace Xceed.Utils.Threading
{
  internal class GenericSequentialWriteStream : ISequentialWriteStream, IDisposable
  {
    public GenericSequentialWriteStream( Stream stream )
    {
      m_stream = stream;
    }

    public void Dispose()
    {
      m_stream.Close();
    }

    public int Write( byte[] buffer, int offset, int count )
    {
      m_stream.Write( buffer, offset, count );
      // Stream.Write either writes everything or throws, so the full count is reported.
      return count;
    }

    private Stream m_stream;
  }
}
