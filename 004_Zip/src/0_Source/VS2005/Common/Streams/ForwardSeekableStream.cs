using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Gives a position to a non-seekable stream and lets it seek forward by reading and dropping bytes.
  internal class ForwardSeekableStream : Stream, IPassThroughStream
  {
    public ForwardSeekableStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_innerStream = inner;
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public override bool CanRead
    {
      get
      {
        return m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return false;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "Cannot get the length of a non-seekable stream." );
      }
    }

    public override long Position
    {
      get
      {
        return m_position;
      }
      set
      {
        this.Seek( value, SeekOrigin.Begin );
      }
    }

    public override void Flush()
    {
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = m_innerStream.Read( buffer, offset, count );
      m_position += read;
      return read;
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      if( origin == SeekOrigin.End )
        throw new NotSupportedException( "Cannot seek from the end of a non-seekable stream." );

      if( origin == SeekOrigin.Current )
        offset += m_position;

      if( offset < m_position )
        throw new NotSupportedException( "Cannot seek backward in a non-seekable stream." );

      byte[] buffer = new byte[ 8192 ];
      while( m_position < offset )
      {
        if( this.Read( buffer, 0, ( int )Math.Min( buffer.Length, offset - m_position ) ) == 0 )
          throw new EndOfStreamException( "Cannot seek beyond the end of the stream." );
      }

      return m_position;
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "Cannot set the length of a non-seekable stream." );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException( "Cannot write to a ForwardSeekableStream." );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && ( m_innerStream != null ) )
        m_innerStream.Close();

      m_innerStream = null;
      base.Dispose( disposing );
    }

    private Stream m_innerStream;
    private long m_position;
  }
}
