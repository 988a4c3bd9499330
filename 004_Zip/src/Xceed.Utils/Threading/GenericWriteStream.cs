/*
 * Adapts a seekable Stream to IWriteStream, the kind of target CCacheOutStream writes through.
 * SetSize maps to SetLength, and Dispose closes the stream.
 */
using System;
using System.IO;

namespace Xceed.Utils.Threading
{
  internal class GenericWriteStream : IWriteStream, ISequentialWriteStream, IDisposable, ISeekStream
  {
    public GenericWriteStream( Stream stream )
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
      // The whole count is reported because Stream.Write either writes all of it or throws.
      return count;
    }

    public long Seek( long offset, SeekOrigin seekOrigin )
    {
      return m_stream.Seek( offset, seekOrigin );
    }

    public void SetSize( long newSize )
    {
      m_stream.SetLength( newSize );
    }

    private Stream m_stream;
  }
}
