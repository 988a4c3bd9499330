namespace Xceed.Compression.CompressionEngine.Managed
{
  // The inflate driver over InfBlock, for raw Deflate (method 8) and Deflate64 (method 9) data.
  internal static class XInflate
  {
    /// <summary>
    /// Per-stream state stored in z.state; done latches once inflate_blocks reports the end.
    /// </summary>
    internal class internal_state : Xceed.Compression.CompressionEngine.Managed.internal_state
    {
      internal int compMethod;                        // 8 or 9, read by InfBlock and InfCodes
      internal InfBlock.inflate_blocks_state blocks;
      internal bool done;                             // the last block has been inflated
    }

    internal static ReturnCode inflateInit( z_stream_s z, int method )
    {
      if( z == null || ( method != InfTrees.DEFLATE && method != InfTrees.DEFLATE64 ) )
        return ReturnCode.Z_STREAM_ERROR;

      internal_state s = new internal_state();
      s.compMethod = method;
      z.state = s;
      z.msg = null;
      z.total_in = z.total_out = 0;

      // Deflate64 reaches back 64 KiB and copies up to 65,538 bytes: give its window room for both.
      s.blocks = InfBlock.inflate_blocks_new( ref z, false, method == InfTrees.DEFLATE64 ? 1u << 17 : 1u << 15 );
      return ReturnCode.Z_OK;
    }

    internal static ReturnCode inflate( z_stream_s z, FlushValue flush )
    {
      if( z == null || z.state == null || z.next_in == null )
        return ReturnCode.Z_STREAM_ERROR;

      internal_state s = ( internal_state )z.state;
      // After the end is reached, further calls return Z_STREAM_END without reading any input.
      if( s.done )
        return ReturnCode.Z_STREAM_END;

      ReturnCode r = InfBlock.inflate_blocks( ref s.blocks, ref z, ReturnCode.Z_BUF_ERROR );
      // Progress without reaching the end counts as an error under Z_FINISH, since that flush
      // means all input has been supplied.
      if( r == ReturnCode.Z_OK )
        r = flush == FlushValue.Z_FINISH ? ReturnCode.Z_BUF_ERROR : ReturnCode.Z_OK;

      if( r == ReturnCode.Z_STREAM_END )
        s.done = true;

      return r;
    }
  }
}
