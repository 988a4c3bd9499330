using System;
using System.IO;

namespace Xceed.Compression.Coder
{
  // What a coder does for CoderCompressor: encodes the bytes given into outStream; endOfData finishes the stream.
  public interface IEncoder
  {
    void Encode( Stream outStream, Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData );
  }

  // What a coder does for CoderDecompressor: decodes inStream (inSize bytes, or up to its end marker when -1)
  // into outStream (outSize bytes, or -1 when unknown).
  public interface IDecoder
  {
    void Code( Stream inStream, Stream outStream, Int64 inSize, Int64 outSize );
  }

  // The compressed bytes a CoderCompressor hands back.
  public class CoderOutputStream : MemoryStream
  {
    public CoderOutputStream( int capacity )
      : base( capacity )
    {
    }
  }

  // The compressed bytes a CoderDecompressor keeps until it decodes them.
  public class CoderInputStream : MemoryStream
  {
  }
}
