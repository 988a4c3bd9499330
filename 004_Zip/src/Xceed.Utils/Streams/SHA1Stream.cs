/*
 * Computes a keyed HMAC-SHA1 over every byte that passes through it, hashing data after each read
 * from the inner stream and before each write to it. The inner stream may be null, in which case
 * the object is a write-only sink that only hashes. ComputeFinalHash closes the hash and returns
 * it once all data has gone through. Disposal is marked by dropping the HMAC object, which
 * CheckIfDisposed tests, and an explicit dispose closes any inner stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Streams
{
  internal class SHA1Stream: Stream
  {
    private Stream m_innerStream;
    private HMACSHA1 m_hmacSha1;
    /// <summary>
    /// Counts the bytes written, in total across calls; reads do not change it.
    /// </summary>
    private long m_count;

    public SHA1Stream( Stream inner, byte[] authenticationKey)
    {
      m_innerStream = inner;
      m_hmacSha1 = new HMACSHA1( authenticationKey );
    }

    #region Public properties implementation

    public override bool CanRead
    {
      get
      {
        this.CheckIfDisposed();
        // With no inner stream there is nothing to read from, so reading is refused.
        return ( m_innerStream != null && m_innerStream.CanRead );
      }
    }

    public override bool CanSeek
    {
      get
      {
        this.CheckIfDisposed();
        return false;
      }
    }

    public override bool CanWrite
    {
      get
      {
        this.CheckIfDisposed();
        // A null inner stream counts as writable, which lets Write hash data and discard it.
        return ( m_innerStream == null || m_innerStream.CanWrite );
      }
    }

    public Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public override long Length
    {
      get
      {
        this.CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
    }

    public override long Position
    {
      get
      {
        this.CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
      set
      {
        this.CheckIfDisposed();
        throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
      }
    }
    #endregion

    #region Public methods implementation
    /// <summary>
    /// Finishing with an empty final block adds no bytes, so the result covers exactly the data
    /// read or written so far; for example, writing 5 bytes then 3 bytes hashes the same 8 bytes as
    /// one 8-byte write.
    /// </summary>
    public byte[] ComputeFinalHash()
    {
      m_hmacSha1.TransformFinalBlock( new byte[0], 0, 0);
      return m_hmacSha1.Hash;
    }

    public override void Flush()
    {
      this.CheckIfDisposed();

      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      this.CheckIfDisposed();
      throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
    }

    public override void SetLength( long value )
    {
      this.CheckIfDisposed();
      throw new NotSupportedException( this.GetType().Name + " does not support seeking." );
    }
    #endregion

    #region Public read/write methods

    public override int Read( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      // Goes through CanRead, so a null inner stream is reported as unsupported rather than
      // failing on a null reference.
      if( this.CanRead == false )
      {
        throw new NotSupportedException( this.GetType().Name + " does not support reading." );
      }

      // Argument validation
      if( buffer == null ) 
				throw new ArgumentNullException( "buffer" );
      if( offset < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset,
          "The offset cannot be less than zero." );
      }

      if( count < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count cannot be less than zero." );
      }

      if( count > ( buffer.Length - offset ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count exceeds the buffer's remaining length after offset." );
      }
      
			// Forward to inner stream.
      int totalRead = m_innerStream.Read( buffer, offset, count );

			// Update hash code.
      if( totalRead > 0 )
      {
        // Only the bytes actually read are hashed, and the output points at the same range, so the
        // caller's data is left as it is.
        m_hmacSha1.TransformBlock( buffer, offset, totalRead, buffer, offset );
      }

      //Finally, return the total count.
      return totalRead;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.CheckIfDisposed();

      if( this.CanWrite == false )
      {
        throw new NotSupportedException( this.GetType().Name + " does not support writing." );
      }

      //Argument validation
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset,
          "The offset cannot be less than zero." );
      }

      if( count < 0 )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count cannot be less than zero." );
      }

      if( count > ( buffer.Length - offset ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "count", count,
          "The count exceeds the buffer's remaining length after offset." );
      }

			//Update hash code. Do NOT attempt to TransformBlock() on a 0-length buffer.
      if( count > 0 )
      {
        m_hmacSha1.TransformBlock( buffer, offset, count, buffer, offset );
      }

      // Count the total number of bytes written.
      m_count += count;

      // now write to the next inner stream.
      if( m_innerStream != null )
      {
        m_innerStream.Write( buffer, offset, count );
      }
    }
    #endregion

    #region Dispose related stuff
    /// <summary>
    /// There is no transient flag, so an explicit dispose closes any inner stream; a second call
    /// finds the HMAC null and does nothing.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( m_hmacSha1 != null )
      {
        if( disposing == true )
        {
          if( m_innerStream != null )
            m_innerStream.Close();

					// Clear will zero the inner buffers and destroy the hash code.
          m_hmacSha1.Clear();
        }

        // This object no longer owns the inner stream or hmac.
        m_innerStream = null;
        // A null HMAC is what CheckIfDisposed tests, so every member that calls it throws from
        // here on.
        m_hmacSha1 = null;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_hmacSha1 == null )
      {
        throw new ObjectDisposedException( this.GetType().Name, "Cannot access a stream once it has been closed." );
      }
    }
    #endregion
  }
}
