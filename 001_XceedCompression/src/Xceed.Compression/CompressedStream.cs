/*
 * Wraps an inner stream so that bytes written are compressed into it and bytes read are
 * decompressed from it, choosing the coder from the method and level or taking a coder given by
 * the caller. The coder is made at the first Write or Read, which fixes the direction: once a
 * compressor exists the stream cannot read, and once a decompressor exists it cannot write. Write
 * passes each buffer to Compress without endOfData; Read fills an internal buffer through
 * Decompress from 32 KB blocks of inner data and serves from it; Dispose sends the final Compress
 * with endOfData. Stored copies bytes with no coder.
 */
using System;
using System.IO;
using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  /// <summary>
  /// A stream over compressed data: reading decompresses the inner stream, writing compresses into it.
  /// Closing a written stream ends the compressed data, and closes the inner stream unless Transient.
  /// </summary>
  public class CompressedStream : Stream
  {
    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level )
      : this( inner )
    {
      // Methods + 1000 select a 7-Zip coder; only Deflated has one apart from LZMA, which always uses it.
      if( method >= ( CompressionMethod )1000 && method != CompressionMethod.Deflated + 1000 )
        method -= 1000;

      // After that mapping, 1009 has become 9 and passes, while an undefined value such as 5
      // throws.
      if( !Enum.IsDefined( typeof( CompressionMethod ), method ) && method != CompressionMethod.Deflated + 1000 )
        throw new ArgumentException( "The compression method " + ( int )method + " is unknown.", "method" );

      m_method = method;
      m_level = level;
    }

    /// <summary>
    /// m_method keeps its default of -1, so the Stored shortcuts never apply and the caller's coder
    /// is used as given.
    /// </summary>
    public CompressedStream( Stream inner, Compressor compressor )
      : this( inner )
    {
      m_compressor = compressor;
    }

    public CompressedStream( Stream inner, Decompressor decompressor )
      : this( inner )
    {
      m_decompressor = decompressor;
    }

    private CompressedStream( Stream inner )
    {
      Licenser.VerifyLicense();
      m_innerStream = inner;
    }

    /// <summary>
    /// Tells if the given method and level compress at all. When they do not, they are set to Stored
    /// and NoCompression, the pair that writes the data as is.
    /// </summary>
    public static bool WillUseCompression( ref CompressionMethod method, ref CompressionLevel level )
    {
      // Either condition alone is enough: BZip2 at NoCompression becomes Stored.
      if( method == CompressionMethod.Stored || level == CompressionLevel.NoCompression )
      {
        method = CompressionMethod.Stored;
        level = CompressionLevel.NoCompression;
        return false;
      }

      return true;
    }

    /// <summary>
    /// When true, closing this stream leaves the inner stream open.
    /// </summary>
    public bool Transient
    {
      get
      {
        return m_transient;
      }
      set
      {
        m_transient = value;
      }
    }

    /// <summary>
    /// Once reading has reached the end of the compressed data, minus the number of bytes read from the
    /// inner stream past that end: seeking the inner stream by this offset puts it right after the data.
    /// </summary>
    public int RemainingOffset
    {
      get
      {
        return m_remainingOffset;
      }
    }

    // Each method gets its compressor and decompressor here.
    private Compressor CreateCompressor()
    {
      switch( m_method )
      {
        case CompressionMethod.Deflated64:
          Licenser.VerifyLicense( FeatureID.Deflate64 );
          return new ZLibCompressor( m_method, m_level );
        case CompressionMethod.Deflated:
          return new ZLibCompressor( m_method, m_level );
        case CompressionMethod.Deflated + 1000:
          return new ManagedDeflateCompressorUnsafe( m_level );
        case CompressionMethod.LZMA:
          // The Zip header type asks for the zip form of the LZMA header.
          return CompressorFactory.CreateLzmaCompressor( m_level, LZMAHeaderType.Zip );
        case CompressionMethod.BZip2:
        case CompressionMethod.BWT:
          return new BZip2Compressor( m_method, m_level );
        case CompressionMethod.PPMd:
        {
          int allocatorSize; Byte modelOrder; PPMd.ModelRestorationMethod method;
          ManagedPPMdCompressor.ComputePPMdOptions( m_level, out allocatorSize, out modelOrder, out method );
          ManagedPPMdCompressor compressor = new ManagedPPMdCompressor( allocatorSize, modelOrder, method );
          // The PPMd header goes straight into the inner stream when the compressor is made, ahead
          // of any bytes Compress returns; that is why compressors are made only at the first
          // Write or at Dispose.
          ManagedPPMdCompressor.WritePPMdZipHeader( m_innerStream, allocatorSize, modelOrder, method );
          return compressor;
        }
        default:
          throw new NotSupportedException( "Compressing with the " + m_method + " method is not supported." );
      }
    }

    private Decompressor CreateDecompressor()
    {
      switch( m_method )
      {
        case CompressionMethod.Deflated64:
          Licenser.VerifyLicense( FeatureID.Deflate64 );
          return new ZLibDecompressor( m_method );
        case CompressionMethod.Deflated:
          return new ZLibDecompressor( m_method );
        case CompressionMethod.Deflated + 1000:
          return new ManagedDeflateDecompressorUnsafe();
        case CompressionMethod.LZMA:
          return DecompressorFactory.CreateLzmaDecompressor( LZMAHeaderType.Zip );
        case CompressionMethod.BZip2:
        case CompressionMethod.BWT:
          return new BZip2Decompressor( m_method );
        case CompressionMethod.PPMd:
          return new ManagedPPMdDecompressor();
        default:
          throw new NotSupportedException( "Decompressing the " + m_method + " method is not supported." );
      }
    }

    public override bool CanRead
    {
      get
      {
        // A fresh stream over a read-write inner stream reports both CanRead and CanWrite until
        // the first Read or Write picks a coder.
        return m_innerStream != null && m_compressor == null && m_innerStream.CanRead;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return m_innerStream != null && m_decompressor == null && m_innerStream.CanWrite;
      }
    }

    public override bool CanSeek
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
        throw new NotSupportedException( "A CompressedStream cannot give its length." );
      }
    }

    public override long Position
    {
      get
      {
        throw new NotSupportedException( "A CompressedStream has no position." );
      }
      set
      {
        throw new NotSupportedException( "A CompressedStream cannot seek." );
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "CompressedStream" );

      if( m_method == CompressionMethod.Stored )
        return m_innerStream.Read( buffer, offset, count );

      if( m_decompressor == null )
        m_decompressor = this.CreateDecompressor();

      // Refills only once the buffered output is used up; a Decompress call can return nothing
      // while it keeps input, so the loop goes on until there is output or the end. A zero count
      // reads nothing from the inner stream.
      while( m_outputOffset == m_outputCount && !m_endOfData && count > 0 )
      {
        int read = m_innerStream.Read( m_readBuffer, 0, m_readBuffer.Length );
        // An empty inner read tells the decompressor the input is over, so it finishes the stream
        // or throws when the data is cut short.
        bool endOfData = ( read == 0 );
        int remaining;

        m_outputCount = m_decompressor.Decompress( m_readBuffer, 0, read, ref endOfData, out m_output, out remaining );
        m_outputOffset = 0;

        // The decompressor can report the end before the inner stream runs dry, leaving bytes of
        // the last block after the compressed data.
        if( endOfData || read == 0 )
        {
          m_endOfData = true;
          // Example: a 32,768-byte block whose stream ends after 30,000 bytes leaves 2,768, so the
          // offset is -2,768, a seek back from the inner stream's current position.
          m_remainingOffset = -remaining;
        }
      }

      // After the end, m_outputOffset equals m_outputCount, so every further Read returns 0
      // without copying.
      count = Math.Min( count, m_outputCount - m_outputOffset );
      if( count > 0 )
      {
        Buffer.BlockCopy( m_output, m_outputOffset, buffer, offset, count );
        m_outputOffset += count;
      }

      return count;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      if( m_innerStream == null )
        throw new ObjectDisposedException( "CompressedStream" );

      if( m_method == CompressionMethod.Stored )
      {
        m_innerStream.Write( buffer, offset, count );
        return;
      }

      if( m_compressor == null )
        m_compressor = this.CreateCompressor();

      byte[] compressed;
      // A compressor may keep the bytes and return none until later calls or the final one at
      // Dispose.
      int length = m_compressor.Compress( buffer, offset, count, false, out compressed );
      if( length > 0 )
        m_innerStream.Write( compressed, 0, length );
    }

    public override void Flush()
    {
      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "A CompressedStream cannot seek." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "A CompressedStream cannot change its length." );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && m_innerStream != null )
      {
        try
        {
          // A stream that was never read ends its compressed data, even when nothing was written.
          if( m_method != CompressionMethod.Stored && m_decompressor == null && m_innerStream.CanWrite )
          {
            if( m_compressor == null )
              m_compressor = this.CreateCompressor();

            byte[] compressed;
            // Empty input with endOfData flushes what the compressor still holds and ends the
            // stream; a stream never written still gets a complete, empty compressed stream,
            // header included.
            int length = m_compressor.Compress( new byte[ 0 ], 0, 0, true, out compressed );
            if( length > 0 )
              m_innerStream.Write( compressed, 0, length );
          }
        }
        finally
        {
          // Runs even when the final Compress throws; null entries and coders that are not
          // IDisposable are passed over.
          foreach( object coder in new object[] { m_compressor, m_decompressor } )
            if( coder is IDisposable )
              ( ( IDisposable )coder ).Dispose();

          if( !m_transient )
            m_innerStream.Dispose();

          // A null inner stream marks the object as disposed: Read and Write throw
          // ObjectDisposedException, and a second Dispose does nothing here.
          m_innerStream = null;
        }
      }

      base.Dispose( disposing );
    }

    private Stream m_innerStream;
    private CompressionMethod m_method = ( CompressionMethod )( -1 );
    private CompressionLevel m_level;
    private Compressor m_compressor;
    private Decompressor m_decompressor;
    private bool m_transient;
    private int m_remainingOffset;

    /// <summary>
    /// Each Read refill asks the inner stream for up to 32 KB.
    /// </summary>
    private byte[] m_readBuffer = new byte[ 32768 ];
    private byte[] m_output;
    private int m_outputOffset;
    private int m_outputCount;
    private bool m_endOfData;
  }
}
