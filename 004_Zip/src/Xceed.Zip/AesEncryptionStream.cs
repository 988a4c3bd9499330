/*
 * Wraps a stream so that data is encrypted with AES in counter mode on write, or decrypted on
 * read, using keys derived from a password by Rfc2898DeriveBytes. When writing, a header made of a
 * random salt and a two-byte password verifier is held in memory and sent just before the first
 * non-empty Write. When reading, the constructor takes that header from the inner stream and
 * rejects a wrong password by comparing the verifier. An optional HMAC-SHA1 over the ciphertext is
 * fed by each non-empty Read or Write, and Dispose either appends its first 10 bytes or checks
 * them against trailing bytes held back by a HeaderFooterStream. The direction is fixed at
 * construction, the stream cannot seek, and disposing it closes the inner stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xceed.Utils.Encryption;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  internal class AesEncryptionStream : System.IO.Stream, Xceed.Utils.Streams.IPassThroughStream
  {
    /// <summary>
    /// Number of bytes of the 20-byte HMAC-SHA1 kept after the encrypted data; on read, exactly
    /// this many trailing bytes are reserved as the footer.
    /// </summary>
    public const int AuthenticationCodeLength = 10;

    /// <summary>
    /// Each shorter constructor funnels into the full one below; those without the flag turn the
    /// authentication code on, and a missing passwordEncoding falls back to UTF-8.
    /// </summary>
    public AesEncryptionStream( Stream innerStream, string password, int strength, bool writing )
      : this( innerStream, null, null, password, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, IAesAlgorithmManager aesAlgorithmManager, string password, int strength, bool writing )
      : this( innerStream, aesAlgorithmManager, null, password, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, int strength, bool writing )
      : this( innerStream, null, rfc2898DeriveBytesManager, password, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, System.Text.Encoding passwordEncoding, int strength, bool writing )
      : this( innerStream, null, rfc2898DeriveBytesManager, password, passwordEncoding, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, System.Text.Encoding passwordEncoding, int strength, bool writing, bool computeAuthenticationCode )
      : this( innerStream, null, rfc2898DeriveBytesManager, password, passwordEncoding, strength, writing, computeAuthenticationCode )
    {
    }

    public AesEncryptionStream( Stream innerStream, IAesAlgorithmManager aesAlgorithmManager, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, int strength, bool writing )
      : this( innerStream, aesAlgorithmManager, rfc2898DeriveBytesManager, password, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, IAesAlgorithmManager aesAlgorithmManager, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, System.Text.Encoding passwordEncoding, int strength, bool writing )
      : this( innerStream, aesAlgorithmManager, rfc2898DeriveBytesManager, password, passwordEncoding, strength, writing, true )
    {
    }

    public AesEncryptionStream( Stream innerStream, string password, int strength, bool writing, bool computeAuthenticationCode )
      : this( innerStream, null, null, password, strength, writing, computeAuthenticationCode )
    {
    }

    public AesEncryptionStream( Stream innerStream, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, int strength, bool writing, bool computeAuthenticationCode )
      : this( innerStream, null, rfc2898DeriveBytesManager, password, strength, writing, computeAuthenticationCode )
    {
    }

    public AesEncryptionStream( Stream innerStream, IAesAlgorithmManager aesAlgorithmManager, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, int strength, bool writing, bool computeAuthenticationCode )
      : this( innerStream, aesAlgorithmManager, rfc2898DeriveBytesManager, password, null, strength, writing, computeAuthenticationCode )
    {
    }

    /// <summary>
    /// When reading, the inner stream must be positioned at the salt, because the constructor
    /// itself consumes the salt and the verifier.
    /// </summary>
    public AesEncryptionStream( Stream innerStream, IAesAlgorithmManager aesAlgorithmManager, Rfc2898DeriveBytesManager rfc2898DeriveBytesManager, string password, System.Text.Encoding passwordEncoding, int strength, bool writing, bool computeAuthenticationCode )
    {
      if( innerStream == null )
        throw new System.ArgumentException( "innerStream" );

      if( ( writing == true ) && ( innerStream.CanWrite == false ) )
        throw new System.ArgumentException( "The inner stream must be writable.", "innerStream" );

      if( ( writing == false ) && ( innerStream.CanRead == false ) )
        throw new System.ArgumentException( "The inner stream must be readable.", "innerStream" );

      if( password == null )
        throw new System.ArgumentNullException( "password" );

      if( password.Length == 0 )
        throw new System.ArgumentException( "The password cannot be empty.", "password" );

      switch( strength )
      {
        case 128:
        case 192:
        case 256:
          break;
        default:
          throw new System.ArgumentException( "The strength must be 128, 192 or 256.", "strength" );
      }

      m_innerStream = innerStream;

      // Sizes scale with strength, e.g. 128 gives an 8-byte salt and a 16-byte key, 192 gives 12
      // and 24, and 256 gives 16 and 32.
      int saltLength = ( strength / 16 );
      int keyLength = ( strength / 8 );

      Rfc2898DeriveBytesRecord data = null;
      bool gotFromCache = false;

      if( passwordEncoding == null )
        passwordEncoding = System.Text.Encoding.UTF8;

      byte[] passwordBytes = passwordEncoding.GetBytes( password );
      
      // The salt is not known yet when writing, so a cache hit is looked up by password and salt
      // length and supplies both salt and keys; without a manager a new record is built whose Salt
      // is filled randomly below.
      if( writing == true )
      {
        // Find key in cache

        if( rfc2898DeriveBytesManager != null )
          gotFromCache = rfc2898DeriveBytesManager.FindRfc2898DeriveBytesData( passwordBytes, saltLength, out data );
        else
          data = new Rfc2898DeriveBytesRecord( passwordBytes, saltLength );
      }

      if( writing == true )
      {
        // Generate salt if not in cache

        if( gotFromCache == false )
        {
          // Random salt is drawn only on a cache miss; a cached record keeps its own salt so that
          // its stored keys still match it.
          using( RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider() )
            rng.GetBytes( data.Salt );
        }

        // The header is buffered rather than written, so nothing reaches the inner stream until
        // the first non-empty Write.
        m_header = new System.IO.MemoryStream();

        m_header.Write( data.Salt, 0, saltLength );
      }
      else
      {
        byte[] salt = new byte[ saltLength ];
        
        int totalRead = 0;
        
        // Read may return fewer bytes than asked, so this loops until the whole salt is in; end of
        // stream part way through raises IOException.
        while( totalRead < saltLength )
        {
          int read = innerStream.Read( salt, totalRead, ( saltLength - totalRead ) );
          
          if( read == 0 )
            throw new System.IO.IOException( "Unexpected end of stream while reading encrypted stream." );
          
          totalRead += read;
        }

        // Find or generate key based on the password

        if( rfc2898DeriveBytesManager != null )
          gotFromCache = rfc2898DeriveBytesManager.ObtainRfc2898DeriveBytesData( passwordBytes, salt, out data );
        else
          data = new Rfc2898DeriveBytesRecord( passwordBytes, salt );
      }

      if( gotFromCache == false )
      {
        // The three GetBytes calls take consecutive output of one derivation, so the order
        // encryption key, authentication key, verifier must be kept; for strength 256 that is 32 +
        // 32 + 2 = 66 bytes.
        Rfc2898DeriveBytes cryptoPasswordKey = new Rfc2898DeriveBytes( passwordBytes, data.Salt, 1000 );
        
        data.EncryptionKey = cryptoPasswordKey.GetBytes( keyLength );
        data.AuthenticationKey = cryptoPasswordKey.GetBytes( keyLength );
        data.VerifierKey = cryptoPasswordKey.GetBytes( 2 );

        // Only the write path stores a freshly derived record in the cache here.
        if( ( writing == true ) && ( rfc2898DeriveBytesManager != null ) )
          rfc2898DeriveBytesManager.CacheRfc2898DeriveBytesData( data );
      }

      byte[] encryptionKey = data.EncryptionKey;
      byte[] authenticationKey = data.AuthenticationKey;
      byte[] verifierKey = data.VerifierKey;

      if( writing == true )
      {
        m_header.Write( verifierKey, 0, verifierKey.Length );
      }
      else
      {
        byte[] verifier = new byte[ 2 ];

        int amountRead = innerStream.Read( verifier, 0, 2 );

        // A short first read is retried once for the second byte; if that retry returns 0,
        // amountRead becomes 0 and the IOException below is raised.
        if( amountRead == 1 )
          amountRead = innerStream.Read( verifier, 1, 1 );

        if( amountRead == 0 )
          throw new System.IO.IOException( "Unexpected end of stream while reading encrypted stream." );

        // A wrong password is caught here, before any data is decrypted.
        if( ( verifierKey[ 0 ] != verifier[ 0 ] ) || ( verifierKey[ 1 ] != verifier[ 1 ] ) )
          throw new Xceed.Zip.InvalidDecryptionPasswordException( "The provided password does not match the verifier key." );
      }

      SymmetricAlgorithm aesAlgorithm = null;

      if( aesAlgorithmManager != null )
        aesAlgorithm = aesAlgorithmManager.CreateAesAlgorithm();

      m_rijndael = new RijndaelCtrMode( aesAlgorithm, encryptionKey, 16 );

      // Only the read side gets a footer stream, and CanRead and CanWrite test for it; with
      // authentication it holds back the last 10 bytes so that Read never returns the stored code
      // as data.
      if( writing == false )
      {
        if( computeAuthenticationCode == true )
          m_footerStream = new Xceed.Utils.Streams.HeaderFooterStream( m_innerStream, AesEncryptionStream.AuthenticationCodeLength, true );
        else
          m_footerStream = new Xceed.Utils.Streams.HeaderFooterStream( m_innerStream );
      }

      if( computeAuthenticationCode == true )
        m_hmacSha1 = new HMACSHA1( authenticationKey );

      m_computeAuthenticationCode = computeAuthenticationCode;
      m_authenticationKey = authenticationKey;
    }

    public System.IO.Stream InnerStream
    {
      get
      {
        return m_innerStream;
      }
    }

    public byte[] AuthenticationKey
    {
      get
      {
        return m_authenticationKey;
      }
    }

    public override bool CanRead
    {
      get
      {
        return ( m_footerStream != null );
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
        return ( m_footerStream == null );
      }
    }

    public override long Length
    {
      get
      {
        throw new System.NotSupportedException( "Cannot return the length of an AesEncryptionStream." );
      }
    }

    public override long Position
    {
      get
      {
        throw new System.NotSupportedException( "Cannot return the position of an AesEncryptionStream." );
      }

      set
      {
        throw new System.NotSupportedException( "Cannot seek in an AesEncryptionStream." );
      }
    }

    public override void Flush()
    {
      if( m_footerStream == null )
      {
        m_innerStream.Flush();
      }
      else
      {
        m_footerStream.Flush();
      }
    }

    /// <summary>
    /// With authentication, data comes through the footer stream, and without it straight from the
    /// inner stream. Decryption happens in place on the caller's buffer.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      int bytesRead;

      if( m_computeAuthenticationCode == true )
      {
        if( m_footerStream == null )
          throw new System.NotSupportedException( "Cannot read from this stream. It is open for writing." );

        bytesRead = m_footerStream.Read( buffer, offset, count );
      }
      else
      {
        bytesRead = m_innerStream.Read( buffer, offset, count );
      }

      if( bytesRead > 0 )
      {
        // The HMAC must see the ciphertext before it is decrypted in place, matching Write, which
        // hashes after encrypting; otherwise the tags would differ. Counter mode uses the same
        // operation both ways, hence Encrypt.
        if( m_computeAuthenticationCode == true )
          m_hmacSha1.TransformBlock( buffer, offset, bytesRead, buffer, offset );

        m_rijndael.Encrypt( buffer, offset, bytesRead );
      }

      return bytesRead;
    }

    public override long Seek( long offset, System.IO.SeekOrigin origin )
    {
      throw new System.NotSupportedException( "Cannot seek in an AesEncryptionStream." );
    }

    public override void SetLength( long value )
    {
      throw new System.NotSupportedException( "Cannot set the length of an AesEncryptionStream." );
    }

    /// <summary>
    /// Writing is refused on an authenticated read stream. The caller's bytes are encrypted in a
    /// private copy, then hashed and passed on.
    /// </summary>
    public override void Write( byte[] buffer, int offset, int count )
    {
      if( ( m_computeAuthenticationCode == true ) && ( m_footerStream != null ) )
      {
        throw new System.NotSupportedException( "Cannot write in this stream. It is open for reading." );
      }

      if( buffer == null ) 
        throw new System.ArgumentNullException( "buffer" );

      if( offset < 0 ) 
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset cannot be less than zero." );
      
      if( count < 0 ) 
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count cannot be less than zero." );
      
      if( count > ( buffer.Length - offset ) )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count exceeds the buffer's remaining length after offset." );

      if( count > 0 )
      {
        buffer = buffer.AsSpan( offset, count ).ToArray(); // encrypt a copy: the caller's buffer must stay as it was
        offset = 0;

        // The header goes out once, just before the first encrypted byte; setting it to null also
        // tells Dispose that data was written.
        if( m_header != null )
        {
          m_header.Close();

          byte[] headerData = m_header.ToArray();

          m_innerStream.Write( headerData, 0, headerData.Length );

          m_header = null;
        }

        // Encrypt first, then hash, so the HMAC covers ciphertext exactly as Read computes it.
        m_rijndael.Encrypt( buffer, offset, count );

        if( m_computeAuthenticationCode == true )
          m_hmacSha1.TransformBlock( buffer, offset, count, buffer, offset );
      }

      // A zero count still reaches the inner stream but sends no header and feeds no hash.
      m_innerStream.Write( buffer, offset, count );
    }

    ~AesEncryptionStream()
    {
      this.Dispose( false );
    }

    /// <summary>
    /// An explicit dispose finishes the HMAC, either verifying it against the footer on read or
    /// appending it on write, then closes the inner stream and disposes the cipher; the finalizer
    /// path only drops the references.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( m_disposed == false )
      {
        if( disposing == true )
        {
          if( m_computeAuthenticationCode == true )
          {
            if( m_footerStream != null )
            {
              // The footer holds the reserved trailing bytes of the inner stream, and only that
              // many leading bytes of the computed hash are compared.
              byte[] footerData = new byte[ m_footerStream.ReservedFooter ];

              m_footerStream.GetFooter( footerData, 0 );

              m_hmacSha1.TransformFinalBlock( new byte[ 0 ], 0, 0 );
              byte[] authenticationCode = m_hmacSha1.Hash;

              if( authenticationCode.Length < footerData.Length )
                throw new Xceed.FileSystem.FileSystemInternalException( "Unexpected HMACSHA1 authentication value length." );

              for( int i = 0; i < footerData.Length; i++ )
              {
                if( authenticationCode[ i ] != footerData[ i ] )
                  throw new ZipIOException( "The calculated authentication value does not match the reported value." );
              }
            }
            else
            {
              // The code is appended only if the header was flushed, i.e. after at least one
              // non-empty Write.
              if( m_header == null )
              {
                m_hmacSha1.TransformFinalBlock( new byte[ 0 ], 0, 0 );
                byte[] authenticationCode = m_hmacSha1.Hash;

                if( authenticationCode.Length < AuthenticationCodeLength )
                  throw new Xceed.FileSystem.FileSystemInternalException( "Unexpected HMACSHA1 authentication value length." );

                m_innerStream.Write( authenticationCode, 0, AuthenticationCodeLength );
              }
            }

            m_hmacSha1.Clear();
          }

          // The inner stream is owned by this stream and is closed with it.
          m_innerStream.Close();
          m_rijndael.Dispose();
        }

        m_innerStream = null;
        m_rijndael = null;
        m_hmacSha1 = null;

        m_disposed = true;
      }
    }

    private void CheckIfDisposed()
    {
      if( m_disposed == true )
      {
        // Have to use literals. The referenced Resources class is internal to the 
        // Xceed.Compression assembly.
        throw new System.ObjectDisposedException( "ChecksumStream", "Cannot access a stream once it has been closed." );
      }
    }

    private bool m_disposed = false;
    private System.IO.Stream m_innerStream;
    /// <summary>
    /// Non-null exactly when the stream was opened for reading.
    /// </summary>
    private HeaderFooterStream m_footerStream;
    private RijndaelCtrMode m_rijndael;
    private HMACSHA1 m_hmacSha1;
    private bool m_computeAuthenticationCode;
    private byte[] m_authenticationKey;
    /// <summary>
    /// Holds the salt and verifier until the first non-empty Write; always null on the read side.
    /// </summary>
    private System.IO.MemoryStream m_header;
  }
}
