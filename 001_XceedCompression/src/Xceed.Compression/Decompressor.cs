/*
 * Base for decompressors whose protected constructor verifies the license, so every derived
 * instance is checked before it can decompress.
 */
using System;

namespace Xceed.Compression
{
  /// <summary>
  /// Defines an algorithm for decompression
  /// </summary>
  public abstract class Decompressor
  {
    public abstract Int32 Decompress( Byte[] buffer, Int32 offset, Int32 count, ref Boolean endOfData, out Byte[] decompressed, out Int32 remaining );

    protected Decompressor()
    {
      Licenser.VerifyLicense();
    }
  }
}
