/*
 * Checks BZip2 and BWT through CompressedStream. It covers round trips at several levels with
 * writes that split blocks, interoperation both ways with SharpCompress's BZip2Stream, BWT output
 * without the BZh signature, a block of one repeated byte, and damaged input whose exception
 * message names the engine error. Every test starts from Sample(), fixed text and random bytes,
 * and goes through the Compress and Decompress helpers.
 */
using System.Text;
using Xceed.Compression;
using Xunit;
using BZip2Stream = SharpCompress.Compressors.BZip2.BZip2Stream;
using SharpMode = SharpCompress.Compressors.CompressionMode;

namespace Xceed.Tests;

public class BZip2Tests : Licensed
{
  // Text with runs of 1 to 290 bytes, then random bytes: two 100k blocks at the lowest level.
  private static byte[] Sample()
  {
    StringBuilder text = new StringBuilder();
    // For i a multiple of 20 the run is i % 290 signs (i = 580 gives 0, i = 600 gives 20); for any
    // other i it is 1 to 5 signs.
    for( int i = 0; i < 2500; i++ )
      text.Append( "Line " ).Append( i ).Append( ": the quick brown fox " ).Append( '=', ( i % 20 == 0 ) ? i % 290 : i % 5 + 1 ).Append( '\n' );
    byte[] random = new byte[ 40000 ];
    // A fixed seed gives the same random tail on every run, so the compressed-size assertions are
    // repeatable.
    new Random( 12 ).NextBytes( random );
    return Encoding.ASCII.GetBytes( text.ToString() ).Concat( random ).ToArray();
  }

  private static byte[] Compress( byte[] data, CompressionMethod method, CompressionLevel level )
  {
    MemoryStream output = new MemoryStream();
    using( CompressedStream stream = new CompressedStream( output, method, level ) )
    {
      // In pieces of 70001 bytes the input of one block arrives over several Write calls, and the
      // last piece is shorter.
      for( int offset = 0; offset < data.Length; offset += 70001 )
        stream.Write( data, offset, Math.Min( 70001, data.Length - offset ) );
    }
    // Read once the stream is disposed, so all compressed data is in; MemoryStream.ToArray still
    // works if disposal closed output.
    return output.ToArray();
  }

  private static byte[] Decompress( byte[] compressed, CompressionMethod method )
  {
    using( CompressedStream stream = new CompressedStream( new MemoryStream( compressed ), method, CompressionLevel.Normal ) )
    {
      MemoryStream output = new MemoryStream();
      // A 5000-byte buffer makes many small reads for each decompressed block.
      stream.CopyTo( output, 5000 );
      return output.ToArray();
    }
  }

  [Theory]
  [InlineData( CompressionLevel.NoCompression )]
  [InlineData( CompressionLevel.Lowest )]
  [InlineData( CompressionLevel.Highest )]
  public void BZip2RoundTripsOverSeveralWrites( CompressionLevel level )
  {
    byte[] data = Sample();
    byte[] compressed = Compress( data, CompressionMethod.BZip2, level );

    // The fourth header byte is the level's numeric value, raised to 1 when lower, so a level of 0
    // expects "BZh1".
    Assert.Equal( "BZh" + Math.Max( 1, ( int )level ), Encoding.ASCII.GetString( compressed, 0, 4 ) );
    Assert.True( compressed.Length < data.Length / 2 );
    Assert.Equal( data, Decompress( compressed, CompressionMethod.BZip2 ) );
  }

  [Fact]
  public void BZip2IsReadAndWrittenBySharpCompress()
  {
    byte[] data = Sample();

    using( BZip2Stream reader = new BZip2Stream( new MemoryStream( Compress( data, CompressionMethod.BZip2, CompressionLevel.Lowest ) ), SharpMode.Decompress, false ) )
    {
      MemoryStream output = new MemoryStream();
      reader.CopyTo( output );
      Assert.Equal( data, output.ToArray() );
    }

    MemoryStream written = new MemoryStream();
    using( BZip2Stream writer = new BZip2Stream( written, SharpMode.Compress, false ) )
      writer.Write( data, 0, data.Length );
    Assert.Equal( data, Decompress( written.ToArray(), CompressionMethod.BZip2 ) );
  }

  [Fact]
  public void BWTRoundTripsWithoutTheBZhSignature()
  {
    byte[] data = Sample();
    byte[] compressed = Compress( data, CompressionMethod.BWT, CompressionLevel.Normal );

    Assert.Equal( ( byte )'6', compressed[ 0 ] );
    Assert.Equal( data, Decompress( compressed, CompressionMethod.BWT ) );
    // The BWT data lacks the BZh signature, so the BZip2 decoder rejects it.
    Assert.Throws<CompressionException>( () => Decompress( compressed, CompressionMethod.BZip2 ) );
  }

  // Runs of 255 bytes 0xFB encode as five bytes 0xFB: the whole 10000-byte block is one byte value.
  [Fact]
  public void BZip2RoundTripsABlockOfOneRepeatedByte()
  {
    byte[] data = Enumerable.Repeat( ( byte )0xFB, 255 * 2000 ).ToArray();
    Assert.Equal( data, Decompress( Compress( data, CompressionMethod.BZip2, CompressionLevel.Lowest ), CompressionMethod.BZip2 ) );
  }

  [Theory]
  [InlineData( 0.5, "BZ_DATA_ERROR" )]
  [InlineData( 0.0, "BZ_DATA_ERROR_MAGIC" )]
  [InlineData( -1.0, "BZ_UNEXPECTED_EOF" )]
  public void DamagedBZip2GivesTheEngineError( double where, string error )
  {
    byte[] compressed = Compress( Sample().Take( 30000 ).ToArray(), CompressionMethod.BZip2, CompressionLevel.Highest );
    // A negative position truncates the data to half its length; otherwise the byte at that
    // fraction gets bit 0x10 flipped, e.g. 0.5 of a 9000-byte output flips byte 4500 and 0.0 flips
    // the first signature byte.
    if( where < 0 )
      Array.Resize( ref compressed, compressed.Length / 2 );
    else
      compressed[ ( int )( compressed.Length * where ) ] ^= 0x10;

    CompressionException exception = Assert.Throws<CompressionException>( () => Decompress( compressed, CompressionMethod.BZip2 ) );
    Assert.Contains( "(" + error + ")", exception.Message );
  }
}
