using System;

namespace Xceed.Compression
{
  /// <summary>
  /// Defines an algorithm for compression
  /// </summary>
  public abstract class Compressor
  {
    public abstract Int32 Compress( Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData, out Byte[] compressed );

    /// <summary>
    /// The base constructor runs before any derived constructor body, so every compressor checks
    /// the license before it sets up its own state.
    /// </summary>
    protected Compressor()
    {
      Licenser.VerifyLicense();
    }
  }
}
