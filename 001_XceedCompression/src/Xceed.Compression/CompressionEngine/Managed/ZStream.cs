namespace Xceed.Compression.CompressionEngine.Managed
{
  // The zlib stream record and constants shared by XDeflate, XInflate and the Inf* classes.
  internal enum ReturnCode
  {
    /// <summary>
    /// Negative codes are failures; zero and positive ones report progress or stream state.
    /// </summary>
    Z_OK = 0,
    Z_STREAM_END = 1,
    Z_NEED_DICT = 2,
    Z_ERRNO = -1,
    Z_STREAM_ERROR = -2,
    Z_DATA_ERROR = -3,
    Z_MEM_ERROR = -4,
    Z_BUF_ERROR = -5,
    Z_VERSION_ERROR = -6,
    Z_INTERNAL_ERROR = -7
  }

  internal enum FlushValue
  {
    Z_NO_FLUSH = 0,
    Z_PARTIAL_FLUSH = 1,
    Z_SYNC_FLUSH = 2,
    Z_FULL_FLUSH = 3,
    Z_FINISH = 4
  }

  internal enum DataTypeValue
  {
    Z_BINARY = 0,
    Z_ASCII = 1,
    Z_UNKNOWN = 2
  }

  internal enum CompressionStrategy
  {
    Z_DEFAULT_STRATEGY = 0,
    Z_FILTERED = 1,
    Z_HUFFMAN_ONLY = 2
  }

  // Base of the deflate and inflate states that z_stream_s.state holds.
  internal class internal_state
  {
  }

  internal class z_stream_s
  {
    internal byte[] next_in;        // next input bytes
    internal uint next_in_index;
    internal uint avail_in;         // number of bytes available at next_in
    internal uint total_in;         // total number of input bytes read so far

    internal byte[] next_out;       // next output bytes
    internal uint next_out_index;
    internal uint avail_out;        // remaining free space at next_out
    internal uint total_out;        // total number of bytes output so far

    internal string msg;            // last error message, null if no error
    internal internal_state state;

    internal DataTypeValue data_type;
    internal uint adler;            // adler32 value of the uncompressed data
  }

  internal static class XZLib
  {
    private const uint BASE = 65521;  // largest prime smaller than 65536
    private const uint NMAX = 5552;   // largest n such that 255n(n+1)/2 + (n+1)(BASE-1) <= 2^32-1

    // Updates a running Adler-32 checksum with buf[index..index+len]; a null buf gives the initial value 1.
    internal static uint Adler32( uint adler, byte[] buf, uint index, uint len )
    {
      // The incoming adler is ignored here, so a null buffer always restarts the checksum.
      if( buf == null )
        return 1;

      uint s1 = adler & 0xffff;
      uint s2 = ( adler >> 16 ) & 0xffff;

      while( len > 0 )
      {
        // Reduce modulo BASE at least every NMAX bytes so s2 cannot overflow 32 bits.
        uint k = len < NMAX ? len : NMAX;
        len -= k;

        while( k-- > 0 )
        {
          s1 += buf[ index++ ];
          s2 += s1;
        }

        s1 %= BASE;
        s2 %= BASE;
      }

      // Example: adler 1 over the single byte 0x61 gives s1 = 98 and s2 = 98, so 0x00620062.
      return ( s2 << 16 ) | s1;
    }
  }
}
