/*
 * Adapts a Stream to ISequentialReadStream. Reads pass straight through and may return fewer bytes
 * than requested, and Dispose closes the wrapped stream.
 */
using System;
using System.IO;

namespace Xceed.Utils.Threading
{
  internal class GenericSequentialReadStream : ISequentialReadStream, IDisposable
  {
    public GenericSequentialReadStream( Stream stream )
    {
      m_stream = stream;
    }

    public void Dispose()
    {
      m_stream.Close();
    }

    public int Read( byte[] buffer, int offset, int count )
    {
      return m_stream.Read( buffer, offset, count );
    }

    private Stream m_stream;
  }
}
