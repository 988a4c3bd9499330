using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Hands every call to its inner stream, but leaves the inner stream open when closed.
  internal class TransientStream : Stream, IPassThroughStream
  {
    public TransientStream( Stream inner )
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
        return ( m_innerStream != null ) && m_innerStream.CanRead;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return ( m_innerStream != null ) && m_innerStream.CanSeek;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return ( m_innerStream != null ) && m_innerStream.CanWrite;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        return m_innerStream.Position;
      }
      set
      {
        this.CheckIfDisposed();
        m_innerStream.Position = value;
      }
    }

    public override void Flush()
    {
      this.CheckIfDisposed();
      m_innerStream.Flush();
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();
      m_innerStream.Write( buffer, offset, count );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();
      return m_innerStream.Seek( offset, origin );
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      m_innerStream.SetLength( value );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && ( m_innerStream != null ) && m_innerStream.CanWrite )
        m_innerStream.Flush();

      m_innerStream = null;
      base.Dispose( disposing );
    }

    private void CheckIfDisposed()
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "TransientStream", "Cannot access a stream once it has been closed." );
    }

    private Stream m_innerStream;
  }
}
