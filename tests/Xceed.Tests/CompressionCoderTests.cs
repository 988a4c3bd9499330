/*
 * Drives the Compressor and Decompressor interfaces of the LZMA and Deflate coders a chunk at a
 * time. It covers round trips with and without known sizes and with each LZMA header type, the
 * count of bytes left after the end of the stream, the Zip LZMA header, refusal of a newer version
 * and of bad data, interoperation with DeflateStream, and empty input. Compress and Decompress do
 * the chunking, and Append adds a tail that the decompressor must leave unread.
 */
using System.IO.Compression;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using Xunit;
using CompressionLevel = Xceed.Compression.CompressionLevel;

namespace Xceed.Tests;

public class CompressionCoderTests : Licensed
{
  private static readonly byte[] Data = MakeData();

  private static byte[] MakeData()
  {
    byte[] data = new byte[ 200000 ];
    Random random = new Random( 7 );
    // Each 1000-byte span starts with 300 random bytes (seed 7) and then repeats the phrase; i =
    // 1305 falls past 300 in its span and takes phrase character 1305 % 20 = 5.
    for( int i = 0; i < data.Length; i++ )
      data[ i ] = ( i % 1000 < 300 ) ? ( byte )random.Next( 256 ) : ( byte )( "the quick brown fox "[ i % 20 ] );
    return data;
  }

  // Feeds the data in chunks of the given size, endOfData on the last one.
  private static byte[] Compress( Compressor compressor, byte[] data, int chunk )
  {
    MemoryStream output = new MemoryStream();
    // There is no loop condition: return ends it on the last chunk, so empty data still makes one
    // call, with count 0 and last set.
    for( int offset = 0; ; offset += chunk )
    {
      int count = Math.Min( chunk, data.Length - offset );
      bool last = offset + count >= data.Length;
      int length = compressor.Compress( data, offset, count, last, out byte[] compressed );
      output.Write( compressed, 0, length );
      if( last )
        return output.ToArray();
    }
  }

  // Feeds the data in chunks until the decompressor reports the end; returns the output and the last `remaining`.
  private static byte[] Decompress( Decompressor decompressor, byte[] data, int chunk, out int remaining )
  {
    MemoryStream output = new MemoryStream();
    remaining = 0;
    // The decompressor may set endOfData before the input runs out; the loop then stops, and
    // remaining is taken from that last call.
    for( int offset = 0; offset < data.Length; offset += chunk )
    {
      int count = Math.Min( chunk, data.Length - offset );
      bool endOfData = offset + count >= data.Length;
      int length = decompressor.Decompress( data, offset, count, ref endOfData, out byte[] decompressed, out remaining );
      output.Write( decompressed, 0, length );
      if( endOfData )
        break;
    }
    return output.ToArray();
  }

  private static byte[] Append( byte[] data, int tail )
  {
    return data.Concat( Enumerable.Repeat( ( byte )0xEE, tail ) ).ToArray();
  }

  [Theory]
  [InlineData( LZMAHeaderType.Properties, CompressionLevel.Normal )]
  [InlineData( LZMAHeaderType.Zip, CompressionLevel.Lowest )]
  public void LzmaRoundTripsOverSeveralCallsAndReportsTheBytesAfterTheStream( LZMAHeaderType headerType, CompressionLevel level )
  {
    // 30000-byte chunks make six full calls and a last one of 20000 bytes.
    byte[] compressed = Compress( CompressorFactory.CreateLzmaCompressor( level, headerType ), Data, 30000 );

    Decompressor decompressor = DecompressorFactory.CreateLzmaDecompressor( compressed.Length, Data.Length, headerType );
    // 37 bytes of 0xEE follow the stream, fed in 10000-byte chunks; all 37 must come back as
    // remaining.
    byte[] output = Decompress( decompressor, Append( compressed, 37 ), 10000, out int remaining );

    Assert.Equal( Data, output );
    Assert.Equal( 37, remaining );
  }

  [Fact]
  public void LzmaWithoutSizesReadsToTheEndMarker()
  {
    byte[] compressed = Compress( CompressorFactory.CreateLzmaCompressor( CompressionLevel.Normal, LZMAHeaderType.Zip ), Data, 65536 );

    Assert.Equal( new byte[] { 9, 20, 5, 0, 0x5D }, compressed.Take( 5 ).ToArray() );
    // Without sizes the decompressor stops at the end of the LZMA data on its own, leaving the 5
    // appended bytes.
    byte[] output = Decompress( DecompressorFactory.CreateLzmaDecompressor( LZMAHeaderType.Zip ), Append( compressed, 5 ), 4096, out int remaining );
    Assert.Equal( Data, output );
    Assert.Equal( 5, remaining );
  }

  [Fact]
  public void LzmaPropertiesGivenApartDecodeDataWithoutHeader()
  {
    // The cast reaches WriteLZMAProperties: with header None the properties stay out of the data
    // and reach the decompressor separately, before decoding.
    ManagedLzmaCompressorUnsafe compressor = ( ManagedLzmaCompressorUnsafe )CompressorFactory.CreateLzmaCompressor( CompressionLevel.Normal, LZMAHeaderType.None );
    byte[] compressed = Compress( compressor, Data, 50000 );
    byte[] properties = compressor.WriteLZMAProperties();

    Assert.Equal( 5, properties.Length );
    ManagedLzmaDecompressorUnsafe decompressor = ( ManagedLzmaDecompressorUnsafe )DecompressorFactory.CreateLzmaDecompressor( compressed.Length, Data.Length, LZMAHeaderType.None );
    decompressor.SetLZMAProperties( properties );
    Assert.Equal( Data, Decompress( decompressor, compressed, compressed.Length, out _ ) );
  }

  [Fact]
  public void LzmaRefusesANewerZipVersionAndReportsBadData()
  {
    byte[] compressed = Compress( CompressorFactory.CreateLzmaCompressor( CompressionLevel.Normal, LZMAHeaderType.Zip ), Data, Data.Length );

    byte[] newer = ( byte[] )compressed.Clone();
    // The written header's first byte was 9 (see LzmaWithoutSizesReadsToTheEndMarker); a value of
    // 10 is refused as unsupported.
    newer[ 0 ] = 10;
    Assert.Throws<NotSupportedException>( () => Decompress( DecompressorFactory.CreateLzmaDecompressor( LZMAHeaderType.Zip ), newer, newer.Length, out _ ) );

    // The first 9 bytes followed by 200 bytes 0xFF must give a CompressionException, not another
    // exception type.
    byte[] broken = compressed.Take( 9 ).Concat( Enumerable.Repeat( ( byte )0xFF, 200 ) ).ToArray();
    Assert.Throws<CompressionException>( () => Decompress( DecompressorFactory.CreateLzmaDecompressor( LZMAHeaderType.Zip ), broken, broken.Length, out _ ) );
  }

  [Fact]
  public void DeflateCodersInteroperateWithDeflateStream()
  {
    byte[] compressed = Compress( new ManagedDeflateCompressorUnsafe( CompressionLevel.Highest ), Data, 30000 );
    MemoryStream output = new MemoryStream();
    using( DeflateStream inflater = new DeflateStream( new MemoryStream( compressed ), CompressionMode.Decompress ) )
      inflater.CopyTo( output );
    Assert.Equal( Data, output.ToArray() );

    MemoryStream deflated = new MemoryStream();
    // leaveOpen keeps deflated usable after the deflater is disposed, which writes the last of its
    // output.
    using( DeflateStream deflater = new DeflateStream( deflated, System.IO.Compression.CompressionLevel.Optimal, true ) )
      deflater.Write( Data );
    byte[] input = deflated.ToArray();
    // Given both sizes, the decompressor stops at the end of the deflate data and leaves the 3
    // appended bytes.
    Assert.Equal( Data, Decompress( new ManagedDeflateDecompressorUnsafe( input.Length, Data.Length ), Append( input, 3 ), 8192, out int remaining ) );
    Assert.Equal( 3, remaining );
  }

  [Fact]
  public void CodersRoundTripEmptyData()
  {
    byte[] lzma = Compress( CompressorFactory.CreateLzmaCompressor( CompressionLevel.Normal, LZMAHeaderType.Zip ), new byte[ 0 ], 1 );
    // Decoding empty LZMA with sizes lzma.Length and 0 must give nothing and leave the 2 appended
    // bytes.
    Assert.Empty( Decompress( DecompressorFactory.CreateLzmaDecompressor( lzma.Length, 0, LZMAHeaderType.Zip ), Append( lzma, 2 ), 4096, out int remaining ) );
    Assert.Equal( 2, remaining );

    byte[] deflate = Compress( new ManagedDeflateCompressorUnsafe(), new byte[ 0 ], 1 );
    // Deflate is decoded without sizes here, relying on the data alone to mark its end.
    Assert.Empty( Decompress( new ManagedDeflateDecompressorUnsafe(), deflate, 4096, out _ ) );
  }

}
