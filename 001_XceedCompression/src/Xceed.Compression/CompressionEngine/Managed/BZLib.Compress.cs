/*
 * Implements the streaming front end of the bzip2 compressor. BZ2_bzCompressInit allocates the
 * block buffers and an EState linked both ways with the caller's bz_stream. BZ2_bzCompress runs a
 * mode machine (running, flushing, finishing, idle) on each call, and BZ2_bzCompressEnd drops the
 * buffers and detaches the state. Input bytes are run-length coded into the current block by
 * ADD_CHAR_TO_BLOCK while the block CRC and the inUse map are updated. When a block fills, or a
 * flush or finish has consumed its expected input, Compress.BZ2_compressBlock encodes it and
 * copy_output_until_stop drains the result into next_out, with handle_compress alternating between
 * these input and output states.
 */
#region Namespaces
using System;
using Xceed.Compression.CompressionEngine.Managed;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for compressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    internal static BZReturnValue BZ2_bzCompressInit( ref bz_stream strm,
                                                int blockSize100k,
                                                int verbosity,
                                                int workFactor,
                                                char bSmallSig )
    {
      if( strm == null || blockSize100k < 1 || blockSize100k > 9 || workFactor < 0 || workFactor > 250 )
        return BZReturnValue.BZ_PARAM_ERROR;

      if( workFactor == 0 )
        workFactor = 30;

      EState s = new EState();
      if( s == null )
        return BZReturnValue.BZ_MEM_ERROR;

      s.strm = strm;

      s.arr1 = null;
      s.arr2 = null;
      s.ftab = null;

      // n is the block capacity in bytes, for example 900000 at level 9; arr2 gets BZ_N_OVERSHOOT
      // extra entries beyond it.
      Int32 n = 100000 * blockSize100k;
      s.arr1 = new uint[ n ];
      s.arr2 = new uint[ n + ( BZConstants.BZ_N_OVERSHOOT ) ];
      s.ftab = new uint[ 65537 ];

      if( s.arr1 == null || s.arr2 == null || s.ftab == null )
      {
        s.arr1 = null;
        s.arr2 = null;
        s.ftab = null;
        s = null;

        return BZReturnValue.BZ_MEM_ERROR;
      }

      s.blockNo = 0;
      s.state = BZCompressionState.BZ_S_INPUT;
      s.mode = BZCompressionMode.BZ_M_RUNNING;
      s.combinedCRC = 0;
      s.blockSize100k = blockSize100k;
      // A block is closed 19 bytes short of its capacity; at level 9 that is after 899981 bytes.
      s.nblockMAX = 100000 * blockSize100k - 19;
      s.verbosity = verbosity;
      s.workFactor = workFactor;

      s.block = new DataStreamUInt32( ref s.arr2 );
      s.mtfv = new DataStreamUInt32( ref s.arr1 );
      s.zbits = new DataStreamUInt32( ref s.arr2 );
      s.zbits_index = 0;

      // From here the stream and its state point at each other; BZ2_bzCompress and
      // BZ2_bzCompressEnd reject a stream whose state does not point back to it.
      strm.state = s;

      strm.total_in = 0;
      strm.total_out = 0;

      // The run-length state starts empty, and prepare_new_block bumps blockNo, so the first block
      // is numbered 1.
      init_RL( ref s );
      prepare_new_block( ref s );

      s.bSmallSig = bSmallSig;

      return BZReturnValue.BZ_OK;
    }

    static private void prepare_new_block( ref EState s )
    {
      int i;
      s.nblock = 0;
      s.numZ = 0;
      s.state_out_pos = 0;
      CRCTable.BZ_INITIALISE_CRC( ref s.blockCRC );
      for( i = 0; i < 256; i++ )
        s.inUse[ i ] = false;

      s.blockNo++;
    }

    static private void init_RL( ref EState s )
    {
      // 256 lies outside the byte range, so it marks that no run is pending.
      s.state_in_ch = 256;
      s.state_in_len = 0;
    }

    static private bool isempty_RL( ref EState s )
    {
      // Input is pending only when a real byte (below 256) has a run length above 0.
      if( s.state_in_ch < 256 && s.state_in_len > 0 )
        return false;
      else
        return true;
    }

    internal static BZReturnValue BZ2_bzCompress( ref bz_stream strm, BZActions action )
    {
      bool progress;

      if( strm == null )
        return BZReturnValue.BZ_PARAM_ERROR;

      EState s = strm.state as EState;
      if( s == null ) return BZReturnValue.BZ_PARAM_ERROR;
      if( s.strm != strm ) return BZReturnValue.BZ_PARAM_ERROR;

      // The loop repeats only after a FLUSH or FINISH request switches the mode, so the same call
      // then goes on into the flushing or finishing case.
      while( true )
      {
        switch( s.mode )
        {
        case BZCompressionMode.BZ_M_IDLE:
          return BZReturnValue.BZ_SEQUENCE_ERROR;

        case BZCompressionMode.BZ_M_RUNNING:
          if( action == BZActions.BZ_RUN )
          {
            progress = handle_compress( ref strm );
            // In running mode, a call that neither consumed input nor produced output is reported
            // as a parameter error.
            return progress ? BZReturnValue.BZ_RUN_OK : BZReturnValue.BZ_PARAM_ERROR;
          }
          else if( action == BZActions.BZ_FLUSH )
          {
            // avail_in_expect fixes how much of the current input belongs to this flush or finish.
            // It and avail_in each fall by one per byte consumed, so they stay equal unless the
            // caller changes avail_in between calls.
            s.avail_in_expect = strm.avail_in;
            s.mode = BZCompressionMode.BZ_M_FLUSHING;
          }
          else if( action == BZActions.BZ_FINISH )
          {
            s.avail_in_expect = strm.avail_in;
            s.mode = BZCompressionMode.BZ_M_FINISHING;
          }
          else
            return BZReturnValue.BZ_PARAM_ERROR;

          break;

        case BZCompressionMode.BZ_M_FLUSHING:
          if( action != BZActions.BZ_FLUSH ) return BZReturnValue.BZ_SEQUENCE_ERROR;
          // Repeated calls must keep the same action and must not change the input count, or they
          // get SEQUENCE_ERROR.
          if( s.avail_in_expect != s.strm.avail_in ) return BZReturnValue.BZ_SEQUENCE_ERROR;
          progress = handle_compress( ref strm );
          // Flushing is done only when the expected input, the pending run and the compressed
          // output are all used up; the stream then returns to running mode.
          if( ( s.avail_in_expect > 0 || !isempty_RL( ref s ) ||
               s.state_out_pos < s.numZ ) ) return BZReturnValue.BZ_FLUSH_OK;
          s.mode = BZCompressionMode.BZ_M_RUNNING;
          return BZReturnValue.BZ_RUN_OK;

        case BZCompressionMode.BZ_M_FINISHING:
          if( action != BZActions.BZ_FINISH ) return BZReturnValue.BZ_SEQUENCE_ERROR;
          if( s.avail_in_expect != s.strm.avail_in ) return BZReturnValue.BZ_SEQUENCE_ERROR;
          progress = handle_compress( ref strm );
          if( !progress ) return BZReturnValue.BZ_SEQUENCE_ERROR;
          if( s.avail_in_expect > 0 || !isempty_RL( ref s ) ||
               s.state_out_pos < s.numZ ) return BZReturnValue.BZ_FINISH_OK;
          // After the stream end the mode is idle, so any further call returns SEQUENCE_ERROR.
          s.mode = BZCompressionMode.BZ_M_IDLE;
          return BZReturnValue.BZ_STREAM_END;

        default:
          return BZReturnValue.BZ_OK;
        }
      }
    }

    private static bool handle_compress( ref bz_stream strm )
    {
      bool progress_in = false;
      bool progress_out = false;
      EState s = ( EState )strm.state;

      while( true )
      {
        if( s.state == BZCompressionState.BZ_S_OUTPUT )
        {
          // Drain the compressed block; if output space runs out first, stop and resume here on
          // the next call.
          progress_out |= copy_output_until_stop( ref s );
          if( s.state_out_pos < s.numZ ) break;
          // When finishing with nothing left, the last block has been written, so no new block is
          // started and the state stays OUTPUT.
          if( s.mode == BZCompressionMode.BZ_M_FINISHING &&
               s.avail_in_expect == 0 &&
               isempty_RL( ref s ) ) break;
          prepare_new_block( ref s );
          s.state = BZCompressionState.BZ_S_INPUT;
          // After a flush, the new empty block is left open for later input.
          if( s.mode == BZCompressionMode.BZ_M_FLUSHING &&
               s.avail_in_expect == 0 &&
               isempty_RL( ref s ) ) break;
        }

        if( s.state == BZCompressionState.BZ_S_INPUT )
        {
          progress_in |= copy_input_until_stop( ref s );
          // Once the flush or finish input is exhausted, the pending run is written out and the
          // partial block is compressed; the flag marks it as the last block only when finishing.
          if( s.mode != BZCompressionMode.BZ_M_RUNNING &&
               s.avail_in_expect == 0 )
          {
            flush_RL( ref s );
            Compress.BZ2_compressBlock( ref s,
                  ( s.mode == BZCompressionMode.BZ_M_FINISHING ) );
            s.state = BZCompressionState.BZ_S_OUTPUT;
          }
          else if( s.nblock >= s.nblockMAX )
          {
            // A full block is compressed as a non-final block, even in the middle of a flush or
            // finish.
            Compress.BZ2_compressBlock( ref s, false );
            s.state = BZCompressionState.BZ_S_OUTPUT;
          }
          else if( s.strm.avail_in == 0 )
            break;
        }
      }

      return progress_in || progress_out;
    }

    private static bool copy_input_until_stop( ref EState s )
    {
      bool progress_in = false;

      // Running mode takes all available input; flush and finish modes also stop at
      // avail_in_expect, so no byte beyond the request enters the block.
      if( s.mode == BZCompressionMode.BZ_M_RUNNING )
      {
        while( true )
        {
          if( s.nblock >= s.nblockMAX ) break;
          if( s.strm.avail_in == 0 ) break;
          progress_in = true;
          ADD_CHAR_TO_BLOCK( ref s, s.strm.next_in[ s.strm.next_in_index ] );
          s.strm.next_in_index++;
          s.strm.avail_in--;
          s.strm.total_in += 1;
        }
      }
      else
      {
        while( s.nblock < s.nblockMAX && s.strm.avail_in != 0 && s.avail_in_expect != 0 )
        {
          progress_in = true;
          ADD_CHAR_TO_BLOCK( ref s, s.strm.next_in[ s.strm.next_in_index ] );
          s.strm.next_in_index++;
          s.strm.avail_in--;
          s.strm.total_in += 1;
          s.avail_in_expect--;
        }
      }

      return progress_in;
    }

    private static void add_pair_to_block( ref EState s )
    {
      Int32 i;
      // The CRC covers the original bytes, so it is updated once per repetition rather than once
      // per stored byte.
      byte ch = (byte)s.state_in_ch;
      for( i = 0; i < s.state_in_len; i++ )
        CRCTable.BZ_UPDATE_CRC( ref s.blockCRC, ch );
      s.inUse[ s.state_in_ch ] = true;
      switch( s.state_in_len )
      {
        case 1:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;
        case 2:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;
        case 3:
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          break;
        default:
          // Runs of 4 or more are stored as four copies plus a count byte of len-4, and that count
          // value is also marked in inUse; for example, a run of 7 'a' becomes a a a a 3.
          s.inUse[ s.state_in_len - 4 ] = true;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ch ); s.nblock++;
          s.block.WriteByte( s.nblock, ( byte )( s.state_in_len - 4 ) ); s.nblock++;
          break;
      }
    }

    private static void flush_RL( ref EState s )
    {
      if( s.state_in_ch < 256 )
        add_pair_to_block( ref s );
      init_RL( ref s );
    }

    private static void ADD_CHAR_TO_BLOCK( ref EState zs, UInt32 zchh0 )
    {
      UInt32 zchh = zchh0;

      // Fast path: when the pending byte has length 1 and the new byte differs, the pending byte
      // is written directly and the new byte takes its place, still with length 1.
      if( zchh != zs.state_in_ch && zs.state_in_len == 1 )
      {
        byte ch = (byte)zs.state_in_ch;
        CRCTable.BZ_UPDATE_CRC( ref zs.blockCRC, ch );
        zs.inUse[ zs.state_in_ch ] = true;
        zs.block.WriteByte( zs.nblock, ch );
        zs.nblock++;
        zs.state_in_ch = zchh;
      }
      else if( zchh != zs.state_in_ch || zs.state_in_len == 255 )
      {
        // A different byte, or a run that reached 255, flushes the pending run first; the 255 cap
        // keeps the count byte within 0..251.
        if( zs.state_in_ch < 256 )
          add_pair_to_block( ref zs );
        zs.state_in_ch = zchh;
        zs.state_in_len = 1;
      }
      else
        zs.state_in_len++;
    }

    private static bool copy_output_until_stop( ref EState s )
    {
      bool progress_out = false;

      while( true )
      {
        // Bytes come from zbits starting at zbits_index + state_out_pos until output space or the
        // block's numZ bytes run out; state_out_pos lets a later call continue mid-block.
        if( s.strm.avail_out == 0 ) break;
        if( s.state_out_pos >= s.numZ ) break;
        progress_out = true;
        s.strm.next_out[ s.strm.next_out_index ] = s.zbits.ReadByte( s.zbits_index + s.state_out_pos );
        s.state_out_pos++;
        s.strm.avail_out--;
        s.strm.next_out_index++;
        s.strm.total_out += 1;
        if( s.strm.total_out == 0 )
          s.strm.total_out += 1;
      }

      return progress_out;
    }

    internal static BZReturnValue BZ2_bzCompressEnd( ref bz_stream strm )
    {
      if( strm == null )
        return BZReturnValue.BZ_PARAM_ERROR;

      EState s = strm.state as EState;
      if( s == null ) return BZReturnValue.BZ_PARAM_ERROR;
      if( s.strm != strm ) return BZReturnValue.BZ_PARAM_ERROR;

      s.arr1 = null;
      s.arr2 = null;
      s.ftab = null;

      // With the state detached, later compress or end calls on this stream return PARAM_ERROR.
      strm.state = null;

      return BZReturnValue.BZ_OK;
    }
  }
}
