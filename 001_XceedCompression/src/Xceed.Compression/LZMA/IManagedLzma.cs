/*
 * Lets LZMA coders exchange their property bytes apart from the compressed data.
 */
using System;

namespace Xceed.Compression.LZMA
{
  public interface IManagedLzmaCompressor
  {
    Byte[] WriteLZMAProperties();
  }

  public interface IManagedLzmaDecompressor
  {
    LZMAHeaderType HeaderType { get; set; }

    void SetLZMAProperties( Byte[] properties );
  }
}
