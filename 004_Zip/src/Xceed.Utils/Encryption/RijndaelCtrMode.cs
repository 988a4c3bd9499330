/*
 * Applies counter-mode keystream encryption. A counter block is encrypted with Rijndael in ECB
 * mode, and the result is XORed into the data, so the same call both encrypts and decrypts. The
 * counter starts at zero, and its first eight bytes are incremented before each new keystream
 * block. m_position tracks how much of the current block has been used, so data can arrive in
 * calls of any size.
 */
using System;
using System.Security.Cryptography;
using Xceed.Compression;
using Xceed.Compression.Formats;

namespace Xceed.Utils.Encryption
{
  internal class RijndaelCtrMode : IDisposable
  {
    #region Constructor & Destructor


    public RijndaelCtrMode( byte[] key, int blockSize )
      : this( null, key, blockSize )
    {
    }

    public RijndaelCtrMode( SymmetricAlgorithm algorithm, byte[] key, int blockSize )
    {
      if( key == null )
        throw new ArgumentNullException( "key" );
			
      m_blockSize = 16;

      // Set Rijndael algorithm parameters.
      if( algorithm == null )
        algorithm = new RijndaelManaged();

      m_rijndael = algorithm;
      // blockSize is in bytes, so 16 gives a 128-bit block.
      m_rijndael.BlockSize = ( blockSize * 8 );
      m_rijndael.Mode		 = CipherMode.ECB;

      // ECB mode with no IV encrypts each counter block on its own, which is what counter mode
      // needs.
      m_rijndaelTransform = m_rijndael.CreateEncryptor( key, null );
      
      m_blockSize				 = blockSize;
      m_encryptionBlock  = new byte[ m_blockSize ];
      m_nonce						 = new byte[ m_blockSize ];
      // Setting the position to the end of the block makes the first byte processed generate
      // keystream block 1.
      m_position				 = blockSize;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Encrypts or decrypts some data.
    /// </summary>
    /// <remarks>
    /// This function is symetric, so it can be used for encryption and decryption.
    /// </remarks>
    public void Encrypt( byte[] data, int offset, int count )
    {
      // Example with 16-byte blocks and 20 fresh bytes: bytes 0–15 use keystream block 1, bytes
      // 16–19 use the first 4 bytes of block 2, and the next call continues at position 4 of block
      // 2.
      count = offset + count;
      for( int i = offset; i < count; i++ )
      {
        if( m_position == m_blockSize )
        {
          this.UpdateNonce();
          m_position = 0;
        }

        data[ i ] ^= m_encryptionBlock[ m_position++ ];
      }
    }

    #endregion

    #region Private Methods

    private void UpdateNonce()
    {
      // Increments a little-endian counter held in the first eight bytes. Example: [0xff,0x00,...]
      // becomes [0x00,0x01,...]. The remaining bytes stay zero.
      for( int i = 0; i < 8; ++i )
      {
        if( m_nonce[ i ] < 0xff )
        {
          ++m_nonce[ i ];
          break;
        }

        // Overflow.
        m_nonce[ i ] = 0x00;
      }

      // Get the next block.
      m_rijndaelTransform.TransformBlock( m_nonce, 0, m_nonce.Length, m_encryptionBlock, 0 );
    }

    #endregion
    
    #region IDisposable Members

    ~RijndaelCtrMode()
    {
      this.Dispose( false );
    }

    public void Dispose()
    {
      this.Dispose( true );
      System.GC.SuppressFinalize( this );
    }

    #endregion

    /// <summary>
    /// Both the explicit and the finalizer path release the transform and the algorithm, and they
    /// set the fields to null so that repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      if( m_rijndaelTransform != null )
      {
        m_rijndaelTransform.Dispose();
        m_rijndaelTransform = null;
      }

      if( m_rijndael != null )
      {
        m_rijndael.Clear();
        m_rijndael.Dispose();
        m_rijndael = null;
      }
    }

    #region Private Fields Members

    private int m_blockSize;
    private byte[] m_nonce;
    private byte[] m_encryptionBlock;
    private int m_position;

    private SymmetricAlgorithm m_rijndael;
    private ICryptoTransform m_rijndaelTransform;

    #endregion
  }
}
