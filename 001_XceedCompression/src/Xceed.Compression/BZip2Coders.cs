/*
 * Adapts the BZLib engine to the push API of Compressor and Decompressor; the method argument only
 * switches the BWT flag, so both methods share one code path. Each call points the engine's
 * bz_stream at the caller's bytes, then calls the engine in a loop into an output array that
 * doubles whenever a pass fills it. The bz_stream field carries the engine's state between calls,
 * so one instance handles one stream, fed in order, and the engine is ended once the stream has
 * finished.
 */
using System;
using Xceed.Compression.CompressionEngine.Managed;

namespace Xceed.Compression
{
  // BZip2 (method 12) and BWT (method 21, the bzip2 data without the "BZh" signature) through BZLib.
  internal class BZip2Compressor : Compressor
  {
    public BZip2Compressor( CompressionMethod method, CompressionLevel level )
    {
      Licenser.VerifyLicense( FeatureID.BWT_BZip2 );

      // The level is the block size in units of 100,000 bytes (NoCompression takes the smallest).
      BZLib.BZReturnValue result = BZLib.BZ2_bzCompressInit( ref m_stream, Math.Max( 1, ( int )level ), 0, 0, ( char )( method == CompressionMethod.BWT ? 1 : 0 ) );

      if( result != BZLib.BZReturnValue.BZ_OK )
        throw new CompressionException( "The compression engine could not be initialized (" + result + ")." );
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
      m_stream.next_in = buffer;
      m_stream.next_in_index = ( uint )offset;
      m_stream.avail_in = ( uint )count;

      // A first guess at the output size that Array.Resize corrects later: 10,000 input bytes
      // start with 6,024 bytes of room.
      compressed = new byte[ count / 2 + 1024 ];
      int used = 0;
      BZLib.BZReturnValue result = BZLib.BZReturnValue.BZ_OK;

      // Output the engine still holds when the input runs out comes with the next call.
      while( endOfData ? result != BZLib.BZReturnValue.BZ_STREAM_END : m_stream.avail_in > 0 )
      {
        // A pass that filled the array exactly gets twice the room; Resize keeps the bytes already
        // written.
        if( used == compressed.Length )
          Array.Resize( ref compressed, compressed.Length * 2 );

        m_stream.next_out = compressed;
        m_stream.next_out_index = ( uint )used;
        m_stream.avail_out = ( uint )( compressed.Length - used );

        result = BZLib.BZ2_bzCompress( ref m_stream, endOfData ? BZLib.BZActions.BZ_FINISH : BZLib.BZActions.BZ_RUN );
        // next_out_index is where the engine stopped writing in the array, so it is the total
        // produced over all passes.
        used = ( int )m_stream.next_out_index;

        if( result < 0 )
          throw new CompressionException( "The compression engine failed (" + result + ")." );
      }

      // After BZ_STREAM_END the engine's state is released, so this compressor takes no further
      // calls.
      if( endOfData )
        BZLib.BZ2_bzCompressEnd( ref m_stream );

      return used;
    }

    private BZLib.bz_stream m_stream = new BZLib.bz_stream();
  }

  internal class BZip2Decompressor : Decompressor
  {
    public BZip2Decompressor( CompressionMethod method )
    {
      Licenser.VerifyLicense( FeatureID.BWT_BZip2 );
      BZLib.BZ2_bzDecompressInit( ref m_stream, 0, false, ( char )( method == CompressionMethod.BWT ? 1 : 0 ) );
    }

    public override int Decompress( byte[] buffer, int offset, int count, ref bool endOfData, out byte[] decompressed, out int remaining )
    {
      m_stream.next_in = buffer;
      m_stream.next_in_index = ( uint )offset;
      m_stream.avail_in = ( uint )count;

      // Decompressed data is expected to be larger: 1,000 input bytes start with 5,024 bytes of
      // room.
      decompressed = new byte[ count * 4 + 1024 ];
      int used = 0;
      BZLib.BZReturnValue result;

      do
      {
        if( used == decompressed.Length )
          Array.Resize( ref decompressed, decompressed.Length * 2 );

        m_stream.next_out = decompressed;
        m_stream.next_out_index = ( uint )used;
        m_stream.avail_out = ( uint )( decompressed.Length - used );

        result = BZLib.BZ2_bzDecompress( ref m_stream );
        used = ( int )m_stream.next_out_index;

        if( result < 0 )
          throw new CompressionException( "The compressed data is invalid (" + result + ")." );

        // The output is full: the engine may have more to give.
      } while( result == BZLib.BZReturnValue.BZ_OK && m_stream.avail_out == 0 );

      // The caller has no more input, yet the engine did not reach the stream's end.
      if( result != BZLib.BZReturnValue.BZ_STREAM_END && endOfData )
        throw new CompressionException( "The compressed data ends unexpectedly (" + BZLib.BZReturnValue.BZ_UNEXPECTED_EOF + ")." );

      if( result == BZLib.BZReturnValue.BZ_STREAM_END )
        BZLib.BZ2_bzDecompressEnd( ref m_stream );

      endOfData = ( result == BZLib.BZReturnValue.BZ_STREAM_END );
      // Bytes given but not taken by the engine; once the stream has ended these follow it, and
      // the caller can step back over them.
      remaining = ( int )m_stream.avail_in;
      return used;
    }

    private BZLib.bz_stream m_stream = new BZLib.bz_stream();
  }
}
