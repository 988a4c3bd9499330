/*
 * These tests push fixed-seed generated data through CompressedStream and back for several method
 * and level pairs. They write in uneven chunk sizes and read back through a 1000-byte buffer.
 * Deflated output is cross-checked against .NET's DeflateStream in both directions, and Deflated64
 * output against SharpCompress's Deflate64Stream. Other tests cover CRC-32 calculation and
 * checking, rejection of corrupt Deflate input, and the mapping of NoCompression to Stored.
 * MixedData and FarAndLongRepeats supply inputs that are identical on every run, so the size
 * assertions stay stable.
 */
using SharpCompress.Compressors;
using SharpCompress.Compressors.Deflate64;
using Xceed.Compression;
using Xunit;
using Level = Xceed.Compression.CompressionLevel;

namespace Xceed.Tests;

public class ZlibTests : Licensed
{
  // Text with short repeats, a long run and random bytes: every kind of block and symbol.
  private static byte[] MixedData()
  {
    // The fixed seed makes the word order and noise bytes the same on every run.
    Random random = new Random( 1 );
    MemoryStream data = new MemoryStream();
    string[] words = { "deflate ", "zip ", "window ", "Huffman ", "tree ", "block ", "\r\n" };
    // Each word is 2 to 8 ASCII bytes.
    for( int i = 0; i < 30000; i++ )
    {
      byte[] word = System.Text.Encoding.ASCII.GetBytes( words[ random.Next( words.Length ) ] );
      data.Write( word, 0, word.Length );
    }
    // These are 70000 zero bytes, a single long run.
    data.Write( new byte[ 70000 ], 0, 70000 );
    byte[] noise = new byte[ 50000 ];
    random.NextBytes( noise );
    data.Write( noise, 0, noise.Length );
    return data.ToArray();
  }

  // Random chunks repeated 40 KiB later (beyond Deflate's window), then a 100 KB run of a 7-byte pattern.
  private static byte[] FarAndLongRepeats()
  {
    Random random = new Random( 2 );
    MemoryStream data = new MemoryStream();
    for( int i = 0; i < 4; i++ )
    {
      // Each chunk starts 41500 bytes after the start of its first copy (1500 + 40000). That is
      // beyond Deflate's 32 KiB window but within Deflate64's 64 KiB window.
      byte[] chunk = new byte[ 1500 ];
      byte[] gap = new byte[ 40000 ];
      random.NextBytes( chunk );
      random.NextBytes( gap );
      data.Write( chunk );
      data.Write( gap );
      data.Write( chunk );
    }
    // This is a 100000-byte run with a period of 7, so matches can be far longer than Deflate's
    // 258-byte limit.
    for( int i = 0; i < 100000; i++ )
      data.WriteByte( ( byte )"pattern"[ i % 7 ] );
    return data.ToArray();
  }

  private static byte[] Compress( CompressionMethod method, Level level, byte[] data )
  {
    MemoryStream output = new MemoryStream();
    using( CompressedStream compressed = new CompressedStream( output, method, level ) )
    {
      compressed.Transient = true;
      // The write sizes cycle through this list, so the data is split at uneven boundaries.
      // Math.Min clips the last write. For 6 bytes, the writes are 1 and then Min(7, 5) = 5.
      int[] sizes = { 1, 7, 100, 4096, 65536, 100000 };
      for( int offset = 0, i = 0; offset < data.Length; i++ )
      {
        int count = Math.Min( sizes[ i % sizes.Length ], data.Length - offset );
        compressed.Write( data, offset, count );
        offset += count;
      }
    }
    // The output is read only after the using block has disposed the compressed stream, so its
    // final bytes are included.
    return output.ToArray();
  }

  private static byte[] Decompress( Stream reader )
  {
    MemoryStream output = new MemoryStream();
    byte[] buffer = new byte[ 1000 ];
    int read;
    // Reads repeat until Read returns 0, so short reads are handled.
    while( ( read = reader.Read( buffer, 0, buffer.Length ) ) > 0 )
      output.Write( buffer, 0, read );
    return output.ToArray();
  }

  private static byte[] Decompress( CompressionMethod method, byte[] compressed )
  {
    return Decompress( new CompressedStream( new MemoryStream( compressed ), method, Level.Normal ) );
  }

  [Theory]
  [InlineData( CompressionMethod.Stored, Level.NoCompression )]
  [InlineData( CompressionMethod.Deflated, Level.NoCompression )]
  [InlineData( CompressionMethod.Deflated, Level.Lowest )]
  [InlineData( CompressionMethod.Deflated, Level.Normal )]
  [InlineData( CompressionMethod.Deflated, Level.Highest )]
  [InlineData( CompressionMethod.Deflated64, Level.Lowest )]
  [InlineData( CompressionMethod.Deflated64, Level.Normal )]
  [InlineData( CompressionMethod.Deflated64, Level.Highest )]
  [InlineData( CompressionMethod.Deflated + 1000, Level.Normal )]
  [InlineData( CompressionMethod.LZMA, Level.Normal )]
  public void RoundTripOverSeveralWrites( CompressionMethod method, Level level )
  {
    byte[] data = MixedData();
    byte[] compressed = Compress( method, level, data );

    Assert.Equal( data, Decompress( method, compressed ) );
    // Only levels at or above Lowest must at least halve the size. NoCompression rows are exempt.
    if( level >= Level.Lowest )
      Assert.True( compressed.Length < data.Length / 2 );
  }

  [Fact]
  public void DeflatedIsRawDeflateBothWays()
  {
    byte[] data = MixedData();

    byte[] ours = Compress( CompressionMethod.Deflated, Level.Highest, data );
    // .NET's DeflateStream reads raw Deflate with no header, so this proves Deflated output has no
    // wrapper.
    Assert.Equal( data, Decompress( new System.IO.Compression.DeflateStream( new MemoryStream( ours ), System.IO.Compression.CompressionMode.Decompress ) ) );

    // What DeflateStream wrote, followed by bytes that are not part of it: RemainingOffset points back at them.
    MemoryStream theirs = new MemoryStream();
    using( System.IO.Compression.DeflateStream deflate = new System.IO.Compression.DeflateStream( theirs, System.IO.Compression.CompressionLevel.Optimal, true ) )
      deflate.Write( data );
    // These 10 zero bytes follow the Deflate data that .NET wrote.
    theirs.Write( new byte[ 10 ] );

    CompressedStream reader = new CompressedStream( new MemoryStream( theirs.ToArray() ), CompressionMethod.Deflated, Level.Normal );
    Assert.Equal( data, Decompress( reader ) );
    // The value is minus the count of trailing bytes.
    Assert.Equal( -10, reader.RemainingOffset );
  }

  // Six 9-bit literals and the end code of a fixed block fill exactly 8 bytes: the end code must be read
  // without a byte of lookahead after it.
  [Fact]
  public void DataEndingOnAByteBoundaryIsRead()
  {
    // Literals 144 to 255 take 9 bits in a fixed block. The 3 header bits, plus 6 × 9 = 54 literal
    // bits, plus the 7-bit end code total 64 bits, which is 8 bytes.
    byte[] data = { 200, 201, 202, 203, 204, 205 };
    byte[] compressed = Compress( CompressionMethod.Deflated, Level.Normal, data );

    Assert.Equal( 8, compressed.Length );
    Assert.Equal( data, Decompress( CompressionMethod.Deflated, compressed ) );
  }

  [Fact]
  public void Deflated64ReachesFartherAndLonger()
  {
    byte[] data = FarAndLongRepeats();
    byte[] deflate64 = Compress( CompressionMethod.Deflated64, Level.Normal, data );

    Assert.Equal( data, Decompress( CompressionMethod.Deflated64, deflate64 ) );
    // A second, independent Deflate64 decoder must accept the same bytes.
    Assert.Equal( data, Decompress( new Deflate64Stream( new MemoryStream( deflate64 ), CompressionMode.Decompress ) ) );

    // The 40 KiB-far repeats are matched only by Deflate64 (the random bytes do not shrink).
    byte[] deflate = Compress( CompressionMethod.Deflated, Level.Normal, data );
    // Each of the 4 repeated 1500-byte chunks must save at least 1400 bytes, because Deflate has
    // to store the second copy as incompressible literals.
    Assert.True( deflate.Length - deflate64.Length > 4 * 1400 );
  }

  [Fact]
  public void ChecksumStreamComputesAndChecksCrc32()
  {
    byte[] data = System.Text.Encoding.ASCII.GetBytes( "123456789" );
    // 0xCBF43926 is the standard CRC-32 check value for "123456789".
    Assert.Equal( 0xCBF43926u, ChecksumStream.CalculateCrc32( data, 0, 9, 0u ) );
    // Seeding with the CRC of the first 4 bytes and continuing over the last 5 gives the same
    // value as one pass, so the calculation can be chained.
    Assert.Equal( unchecked( ( int )0xCBF43926 ), ChecksumStream.CalculateCrc32( data, 4, 5, ChecksumStream.CalculateCrc32( data, 0, 4, 0 ) ) );

    ChecksumStream writer = new ChecksumStream( new MemoryStream(), ChecksumType.CRC32 );
    // The data is written in two parts (3 + 6) to check that the checksum carries across writes.
    writer.Write( data, 0, 3 );
    writer.Write( data, 3, 6 );
    writer.Close();
    Assert.Equal( unchecked( ( int )0xCBF43926 ), writer.Checksum );

    // With the correct expected checksum, reading passes the data through unchanged.
    Assert.Equal( data, Decompress( new ChecksumStream( new MemoryStream( data ), ChecksumType.CRC32, unchecked( ( int )0xCBF43926 ) ) ) );
    // A wrong expected checksum makes reading to the end throw CompressionException.
    Assert.Throws<CompressionException>( () => Decompress( new ChecksumStream( new MemoryStream( data ), ChecksumType.CRC32, 0x12345678 ) ) );
  }

  [Theory]
  [InlineData( new byte[] { 0x07, 0x00 } )]                   // block type 3 does not exist
  [InlineData( new byte[] { 0x00, 0x05, 0x00, 0x00, 0x00 } )] // stored length and its complement differ
  [InlineData( new byte[] { 0x4B, 0x4C, 0x4A } )]             // a fixed block that ends too early
  public void CorruptDataThrows( byte[] compressed )
  {
    Assert.Throws<CompressionException>( () => Decompress( CompressionMethod.Deflated, compressed ) );
  }

  [Fact]
  public void NoCompressionLevelMeansStored()
  {
    CompressionMethod method = CompressionMethod.Deflated;
    Level level = Level.NoCompression;
    // The method and level are passed by ref. The call returns false and rewrites the method to
    // Stored.
    Assert.False( CompressedStream.WillUseCompression( ref method, ref level ) );
    Assert.Equal( CompressionMethod.Stored, method );
  }
}
