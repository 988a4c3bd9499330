/*
 * Round-trips data between ManagedPPMdCompressor and CompressedStream with the PPMd method. Also
 * checks the two-byte header that stores model order and allocator size, and the compressor's
 * range checks on both.
 */
using Xceed.Compression;
using Xceed.Compression.PPMd;
using Xunit;

namespace Xceed.Tests;

public class PPMdTests : Licensed
{
  private static byte[] MakeData( int length )
  {
    byte[] data = new byte[ length ];
    Random random = new Random( 3 );
    for( int i = 0; i < length; i++ )
      data[ i ] = ( i % 512 < 100 ) ? ( byte )random.Next( 256 ) : ( byte )( "PPMd variant I, revision 1. "[ i % 28 ] );
    return data;
  }

  private static byte[] ReadAll( Stream stream )
  {
    MemoryStream output = new MemoryStream();
    stream.CopyTo( output );
    return output.ToArray();
  }

  // 1 MB at order 16 runs out of memory: the reader must take the restoration method from the header.
  [Fact]
  public void CompressorOutputReadsBackThroughCompressedStream()
  {
    byte[] data = MakeData( 600000 );
    MemoryStream zipped = new MemoryStream();
    ManagedPPMdCompressor.WritePPMdZipHeader( zipped, 1, 16, ModelRestorationMethod.CutOff );
    using( ManagedPPMdCompressor compressor = new ManagedPPMdCompressor( 1, 16, ModelRestorationMethod.CutOff ) )
    {
      // Six chunks of 100000 bytes; the last-block flag becomes true only at offset 500000, where
      // 500000 + 100000 reaches the length.
      for( int offset = 0; offset < data.Length; offset += 100000 )
      {
        int length = compressor.Compress( data, offset, 100000, offset + 100000 >= data.Length, out byte[] compressed );
        zipped.Write( compressed, 0, length );
      }
    }

    // Three bytes after the compressed data, which the RemainingOffset check below expects as -3.
    zipped.Write( new byte[] { 1, 2, 3 } );
    zipped.Position = 0;
    using CompressedStream stream = new CompressedStream( zipped, CompressionMethod.PPMd, CompressionLevel.Normal );
    Assert.Equal( data, ReadAll( stream ) );
    Assert.Equal( -3, stream.RemainingOffset );
  }

  [Theory]
  [InlineData( CompressionLevel.Lowest )]
  [InlineData( CompressionLevel.Highest )]
  public void CompressedStreamRoundTripsAtLevel( CompressionLevel level )
  {
    byte[] data = MakeData( 100000 );
    // Gets the sizes the stream picks at this level, to compare with the header it writes.
    ManagedPPMdCompressor.ComputePPMdOptions( level, out int allocatorSize, out byte modelOrder, out _ );
    MemoryStream zipped = new MemoryStream();
    using( CompressedStream stream = new CompressedStream( zipped, CompressionMethod.PPMd, level ) { Transient = true } )
    {
      stream.Write( data, 0, 60000 );
      stream.Write( data, 60000, 40000 );
    }

    byte[] header = zipped.ToArray().Take( 2 ).ToArray();
    // The low nibble of byte 0 holds order - 1; allocator size - 1 is split, with its low 4 bits
    // in byte 0's high nibble and the rest in byte 1's low nibble, e.g. size 16 gives 15, so 0xF
    // on top of byte 0 and 0 in byte 1.
    Assert.Equal( modelOrder - 1, header[ 0 ] & 0x0F );
    Assert.Equal( allocatorSize - 1, ( header[ 0 ] >> 4 ) | ( ( header[ 1 ] & 0x0F ) << 4 ) );
    zipped.Position = 0;
    using CompressedStream reader = new CompressedStream( zipped, CompressionMethod.PPMd, level );
    Assert.Equal( data, ReadAll( reader ) );
  }

  [Theory]
  [InlineData( 0, 8, "allocatorSize" )]
  [InlineData( 50, 17, "modelOrder" )]
  public void CompressorRefusesSizesOutOfRange( int allocatorSize, byte modelOrder, string parameter )
  {
    // Size 0 is refused and named allocatorSize; size 50 with order 17 is refused and named
    // modelOrder.
    ArgumentOutOfRangeException exception = Assert.Throws<ArgumentOutOfRangeException>( () => new ManagedPPMdCompressor( allocatorSize, modelOrder, ModelRestorationMethod.Restart ) );
    Assert.Equal( parameter, exception.ParamName );
  }
}
