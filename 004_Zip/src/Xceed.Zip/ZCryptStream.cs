/*
 * Runs the traditional zip stream cipher over an inner stream, in one direction per instance. The
 * constructor feeds the password bytes into three 32-bit keys, then writes an encrypted random
 * header or reads and checks one, so the keys are already past the header when data starts. Read
 * decrypts in place after reading, while Write encrypts a copy. Every plaintext byte passes
 * through UpdateKeys, so each byte's key depends on all the bytes before it, which is why the
 * stream cannot seek.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  // The traditional PKWARE zip encryption. Encrypted data starts with a 12-byte encryption
  // header whose last byte is the high byte of the verifier (the item's DOS time, or the high
  // word of its CRC-32).
  internal class ZCryptStream : Stream, IPassThroughStream
  {
    public const int HeaderLength = 12;

    public ZCryptStream( Stream innerStream, string password, Encoding passwordEncoding, long verifier, bool encrypt )
      : this( innerStream, password, passwordEncoding, verifier, encrypt, false )
    {
    }

    public ZCryptStream( Stream innerStream, string password, Encoding passwordEncoding, long verifier, bool encrypt, bool transient )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      if( password == null )
        throw new ArgumentNullException( "password" );

      m_innerStream = innerStream;
      m_encrypt = encrypt;
      m_transient = transient;

      if( passwordEncoding == null )
        passwordEncoding = Encoding.Default;

      foreach( byte b in passwordEncoding.GetBytes( password ) )
        this.UpdateKeys( b );

      byte[] header = new byte[ HeaderLength ];
      // Only bits 8-15 of verifier are compared: for example, verifier 0x1234ABCD gives check
      // 0xAB.
      byte check = ( byte )( verifier >> 8 );

      if( m_encrypt )
      {
        // Eleven random bytes followed by the check byte; all twelve are encrypted, so the keys
        // move past the header.
        RandomNumberGenerator.Fill( header.AsSpan( 0, HeaderLength - 1 ) );
        header[ HeaderLength - 1 ] = check;
        this.Encrypt( header, 0, HeaderLength );
        m_innerStream.Write( header, 0, HeaderLength );
      }
      else
      {
        int total = 0;
        // Loops because Read may return fewer bytes than asked; a return of zero means the stream
        // ended.
        while( total < HeaderLength )
        {
          int read = m_innerStream.Read( header, total, HeaderLength - total );
          if( read == 0 )
            throw new ZCryptException( "Unexpected end of stream while reading the encryption header." );

          total += read;
        }

        this.Decrypt( header, 0, HeaderLength );

        if( header[ HeaderLength - 1 ] != check )
          throw new ZCryptException( "The password does not match the encryption header." );
      }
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
        return !m_encrypt;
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
        return m_encrypt;
      }
    }

    public override long Length
    {
      get
      {
        throw new NotSupportedException( "Cannot return the length of a ZCryptStream." );
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException( "Cannot return the position of a ZCryptStream." );
      }
      set
      {
        throw new NotSupportedException( "Cannot seek in a ZCryptStream." );
      }
    }

    public override void Flush()
    {
      m_innerStream.Flush();
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_encrypt )
        throw new NotSupportedException( "Cannot read from this stream. It is open for writing." );

      int read = m_innerStream.Read( buffer, offset, count );
      // Decrypts only the bytes actually read, so a read of 0 changes no key.
      this.Decrypt( buffer, offset, read );
      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      if( !m_encrypt )
        throw new NotSupportedException( "Cannot write in this stream. It is open for reading." );

      // Encrypt a copy: the caller's buffer must stay as it was.
      byte[] data = new byte[ count ];
      Buffer.BlockCopy( buffer, offset, data, 0, count );
      this.Encrypt( data, 0, count );
      m_innerStream.Write( data, 0, count );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "Cannot seek in a ZCryptStream." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "Cannot set the length of a ZCryptStream." );
    }

    protected override void Dispose( bool disposing )
    {
      // With transient set, the inner stream stays open for the caller; otherwise disposing closes
      // it. The reference is dropped either way.
      if( disposing && ( m_innerStream != null ) && !m_transient )
        m_innerStream.Close();

      m_innerStream = null;
      base.Dispose( disposing );
    }

    private void Encrypt( byte[] data, int offset, int count )
    {
      for( int i = offset; i < offset + count; i++ )
      {
        byte plain = data[ i ];
        // The keystream byte comes from the old key state, and the keys then advance on the plain
        // byte.
        data[ i ] ^= this.KeyStreamByte();
        this.UpdateKeys( plain );
      }
    }

    private void Decrypt( byte[] data, int offset, int count )
    {
      for( int i = offset; i < offset + count; i++ )
      {
        data[ i ] ^= this.KeyStreamByte();
        // The keys advance on the decrypted byte, so both directions feed the same plaintext and
        // stay in step.
        this.UpdateKeys( data[ i ] );
      }
    }

    private byte KeyStreamByte()
    {
      // Uses the low 16 bits of key2 with bit 1 forced on.
      uint temp = ( m_key2 | 2 ) & 0xFFFF;
      return ( byte )( ( temp * ( temp ^ 1 ) ) >> 8 );
    }

    private void UpdateKeys( byte value )
    {
      m_key0 = ZCryptStream.Crc32( m_key0, value );
      // unchecked: the multiply wraps modulo 2^32.
      m_key1 = unchecked( ( m_key1 + ( m_key0 & 0xFF ) ) * 134775813 + 1 );
      m_key2 = ZCryptStream.Crc32( m_key2, ( byte )( m_key1 >> 24 ) );
    }

    private static uint Crc32( uint crc, byte value )
    {
      // One step of a byte-wise CRC-32 update, without the usual initial and final inversion.
      return mg_crcTable[ ( crc ^ value ) & 0xFF ] ^ ( crc >> 8 );
    }

    /// <summary>
    /// Builds the standard reflected CRC-32 lookup table once, for the static mg_crcTable.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
      uint[] table = new uint[ 256 ];
      for( uint n = 0; n < 256; n++ )
      {
        uint c = n;
        for( int k = 0; k < 8; k++ )
          c = ( ( c & 1 ) != 0 ) ? ( 0xEDB88320 ^ ( c >> 1 ) ) : ( c >> 1 );

        table[ n ] = c;
      }

      return table;
    }

    private static uint[] mg_crcTable = ZCryptStream.BuildCrcTable();

    private Stream m_innerStream;
    private bool m_encrypt;
    private bool m_transient;
    /// <summary>
    /// Starting key values; the constructor mixes the password bytes into them.
    /// </summary>
    private uint m_key0 = 0x12345678;
    private uint m_key1 = 0x23456789;
    private uint m_key2 = 0x34567890;
  }

  // Thrown when the check byte of an encryption header does not match the password.
  internal class ZCryptException : Exception
  {
    public ZCryptException( string message )
      : base( message )
    {
    }
  }
}
