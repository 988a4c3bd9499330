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

  [Theory]
  [InlineData( 0, 8, "allocatorSize" )]
  [InlineData( 257, 8, "allocatorSize" )]
  [InlineData( 50, 1, "modelOrder" )]
  [InlineData( 50, 17, "modelOrder" )]
  public void CompressorRefusesSizesOutOfRange( int allocatorSize, byte modelOrder, string parameter )
  {
    ArgumentOutOfRangeException exception = Assert.Throws<ArgumentOutOfRangeException>( () => new ManagedPPMdCompressor( allocatorSize, modelOrder, ModelRestorationMethod.Restart ) );
    Assert.Equal( parameter, exception.ParamName );
  }
}
