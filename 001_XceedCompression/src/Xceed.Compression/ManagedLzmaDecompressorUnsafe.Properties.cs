/*
 * Copies the given slice of property bytes into an array of its own and hands it to the NCompress
 * LZMA decoder.
 */
using System;

namespace Xceed.Compression
{
  public partial class ManagedLzmaDecompressorUnsafe
  {
    public void SetLZMAProperties( Byte[] properties, int offset, int count )
    {
      Byte[] props = new Byte[ count ];
      Array.Copy( properties, offset, props, 0, count );

      ( ( NCompress.NLzma.CDecoder )Decoder ).SetDecoderProperties( props );
    }
  }
}
