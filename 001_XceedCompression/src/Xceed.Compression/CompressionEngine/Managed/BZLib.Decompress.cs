/*
 * Drives bzip2 decompression of a bz_stream. BZ2_bzDecompressInit attaches a fresh DState.
 * BZ2_bzDecompress alternates between Decompress.BZ2_decompress, which parses headers and block
 * data, and output routines that undo the final run-length step while walking the block's inverse
 * transform into next_out. The fast output path follows the tt array, whose entries pack a byte
 * and the next position; the small path rebuilds each step from cftab and the 20-bit ll16/ll4
 * links. Each path also has a randomised variant that XORs fetched bytes with the RandTable mask.
 * Block CRCs are checked as each block's output ends, the combined CRC at the stream end, and
 * BZ2_bzDecompressEnd releases the arrays.
 */
#region Namespaces
using System;
using Xceed.Compression.CompressionEngine.Managed;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for decompressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    internal static BZReturnValue BZ2_bzDecompressInit( ref bz_stream strm, Int32 verbosity, bool small, char bSmallSig )
    {
      if( strm == null ) return BZReturnValue.BZ_PARAM_ERROR;

      if( verbosity < 0 || verbosity > 4 )
        return BZReturnValue.BZ_PARAM_ERROR;

      DState s = new DState();
      if( s == null ) return BZReturnValue.BZ_MEM_ERROR;

      s.strm = strm;
      strm.state = s;
      // A zero bSmallSig starts at the first magic-byte state; any other value starts at
      // BZ_X_MAGIC_4, skipping the three states before it.
      s.state = ( bSmallSig == (char)0 ) ? BZDecompressionState.BZ_X_MAGIC_1 : BZDecompressionState.BZ_X_MAGIC_4;
      s.bsLive = 0;
      s.bsBuff = 0;
      s.calculatedCombinedCRC = 0;
      strm.total_in = 0;
      strm.total_out = 0;
      // tt, ll16 and ll4 stay null here; this method does not allocate them.
      s.smallDecompress = small;
      s.ll4 = null;
      s.ll16 = null;
      s.tt = null;
      s.currBlockNo = 0;
      s.verbosity = verbosity;
      s.bSmallSig = bSmallSig;

      return BZReturnValue.BZ_OK;
    }

    internal static BZReturnValue BZ2_bzDecompress( ref bz_stream strm )
    {
      BZReturnValue retVal;

      if( strm == null )
        return BZReturnValue.BZ_PARAM_ERROR;

      DState s = strm.state as DState;
      if( s == null ) return BZReturnValue.BZ_PARAM_ERROR;
      if( s.strm != strm ) return BZReturnValue.BZ_PARAM_ERROR;

      while( true )
      {
        // After the stream end the state is idle, so any further call is a sequence error.
        if( s.state == BZDecompressionState.BZ_X_IDLE )
          return BZReturnValue.BZ_SEQUENCE_ERROR;
        if( s.state == BZDecompressionState.BZ_X_OUTPUT )
        {
          if( s.smallDecompress )
            unRLE_obuf_to_output_SMALL( ref s );
          else
            unRLE_obuf_to_output_FAST( ref s );

          // The block is finished only when every position has been fetched and no run copies
          // remain; otherwise output space ran out, and BZ_OK asks for another call.
          if( s.nblock_used == s.save_nblock + 1 && s.state_out_len == 0 )
          {
            CRCTable.BZ_FINALISE_CRC( ref s.calculatedBlockCRC );
            if( s.verbosity >= 3 )
              BZLibCommon.VPrintf( " {{0x{0:x}, 0x{1:x}}}", s.storedBlockCRC, s.calculatedBlockCRC );
            if( s.verbosity >= 2 ) BZLibCommon.VPrintf( "]" );
            // A non-zero bSmallSig skips both the block CRC check and the combined CRC check.
            if( s.bSmallSig == 0 && s.calculatedBlockCRC != s.storedBlockCRC ) return BZReturnValue.BZ_DATA_ERROR;
            // The combined CRC is rotated left by one bit before the XOR; for example, 0x80000001
            // becomes 0x00000003.
            s.calculatedCombinedCRC = ( s.calculatedCombinedCRC << 1 ) | ( s.calculatedCombinedCRC >> 31 );
            s.calculatedCombinedCRC ^= s.calculatedBlockCRC;
            s.state = BZDecompressionState.BZ_X_BLKHDR_1;
          }
          else
            return BZReturnValue.BZ_OK;
        }
        // States from BZ_X_MAGIC_1 upward are parsing states handled by Decompress.BZ2_decompress.
        if( s.state >= BZDecompressionState.BZ_X_MAGIC_1 )
        {
          retVal = Decompress.BZ2_decompress( ref s );
          if( retVal == BZReturnValue.BZ_STREAM_END )
          {
            if( s.verbosity >= 3 )
              BZLibCommon.VPrintf( "\n    combined CRCs: stored = 0x{0:x}, computed = 0x{1:x}", s.storedCombinedCRC, s.calculatedCombinedCRC );
            if( s.bSmallSig == 0 && s.calculatedCombinedCRC != s.storedCombinedCRC )
              return BZReturnValue.BZ_DATA_ERROR;
            return retVal;
          }
          // Loop again only if parsing left a block ready for output; otherwise return the
          // parser's code.
          if( s.state != BZDecompressionState.BZ_X_OUTPUT )
            break;
        }
      }

      return retVal;
    }

    internal static BZReturnValue BZ2_bzDecompressEnd( ref bz_stream strm )
    {
      if( strm == null )
        return BZReturnValue.BZ_PARAM_ERROR;

      DState s = strm.state as DState;
      if( s == null ) return BZReturnValue.BZ_PARAM_ERROR;
      if( s.strm != strm ) return BZReturnValue.BZ_PARAM_ERROR;

      s.tt = null;
      s.ll16 = null;
      s.ll4 = null;

      strm.state = null;

      return BZReturnValue.BZ_OK;
    }

    /// <summary>
    /// Rebuilds a 20-bit link: the low 16 bits come from ll16 and the top 4 from the ll4 nibble.
    /// </summary>
    internal static UInt32 GET_LL( ref DState s, UInt32 i )
    {
      return ( s.ll16[ (int)i ] | ( GET_LL4( ref s, i ) << 16 ) );
    }

    private static UInt32 GET_LL4( ref DState s, UInt32 i )
    {
      // Two entries share one byte of ll4, and (i << 2) & 4 gives a shift of 0 for even i or 4 for
      // odd i; for example, i = 5 reads ll4[2] >> 4.
      return ( ( ( uint )s.ll4[ i >> 1 ] >> ( ( ( int )i << 2 ) & 0x4 ) ) & 0xF );
    }

    private static void SET_LL4( ref DState s, Int32 i, Int32 n )
    {
      // Keeps the other nibble of the shared byte and replaces only this entry's nibble.
      if( ( i & 0x1 ) == 0 )
        s.ll4[ i >> 1 ] = (byte)( ( ( s.ll4[ i >> 1 ] ) & 0xF0 ) | ( n ) );
      else
        s.ll4[ i >> 1 ] = (byte)( ( ( s.ll4[ i >> 1 ] ) & 0x0F ) | ( ( n ) << 4 ) );
    }

    internal static void SET_LL( ref DState s, Int32 i, Int32 n )
    {
      // Example: n = 0x2ABCD stores 0xABCD in ll16[i] and 2 in the nibble for i.
      s.ll16[ i ] = ( UInt16 )( n & 0x0000FFFF );
      SET_LL4( ref s, i, n >> 16 );
    }

    internal static void BZ_GET_SMALL( ref DState s, ref byte cccc )
    {
      // In the small layout, the byte at tPos is found by searching cftab, and the next position
      // comes from the ll link.
      cccc = (byte)BZ2_indexIntoF( s.tPos, ref s.cftab );
      s.tPos = GET_LL( ref s, s.tPos );
    }

    internal static void BZ_GET_SMALL( ref DState s, ref int cccc )
    {
      cccc = BZ2_indexIntoF( s.tPos, ref s.cftab );
      s.tPos = GET_LL( ref s, s.tPos );
    }

    internal static void BZ_GET_FAST( ref DState s, ref byte cccc )
    {
      // Each tt entry packs the output byte in its low 8 bits and the next position above them;
      // for example, 0x00012341 yields byte 0x41 and next tPos 0x123.
      s.tPos = s.tt[ s.tPos ];
      cccc = ( byte )( s.tPos & 0xff );
      s.tPos >>= 8;
    }
    internal static void BZ_GET_FAST( ref DState s, ref int cccc )
    {
      s.tPos = s.tt[ s.tPos ];
      cccc = ( Int32 )s.tPos & 0xff;
      s.tPos >>= 8;
    }

    /// <summary>
    /// Same step as BZ_GET_FAST, but on the local copies of tt and tPos used by the fast loop.
    /// </summary>
    private static void BZ_GET_FAST_C( ref UInt32[] c_tt, ref UInt32 c_tPos, ref byte cccc )
    {
      c_tPos = c_tt[ c_tPos ];
      cccc = ( byte )( c_tPos & 0xff );
      c_tPos >>= 8;
    }
    private static void BZ_GET_FAST_C( ref UInt32[] c_tt, ref UInt32 c_tPos, ref Int32 cccc )
    {
      c_tPos = c_tt[ c_tPos ];
      cccc = ( Int32 )c_tPos & 0xff;
      c_tPos >>= 8;
    }

    private static void unRLE_obuf_to_output_FAST( ref DState s )
    {
      byte k1 = 0;

      // Randomised blocks take a byte-at-a-time loop in which each fetched byte is XORed with the
      // mask RandTable gives after it is advanced.
      if( s.blockRandomised != 0 )
      {
        while( true )
        {
          if( s.strm.avail_out == 0 )
            return;
          // Pending copies of state_out_ch are written first, one per pass; this also emits the
          // single byte set up below.
          if( s.state_out_len != 0 )
          {
            s.strm.next_out[ s.strm.next_out_index ] = s.state_out_ch;
            CRCTable.BZ_UPDATE_CRC( ref s.calculatedBlockCRC, s.state_out_ch );
            s.state_out_len--;
            s.strm.next_out_index++;
            s.strm.avail_out--;
            s.strm.total_out += 1;
            continue;
          }

          // nblock_used reaching save_nblock + 1 means every position in the block has been
          // fetched.
          if( s.nblock_used == s.save_nblock + 1 )
            return;

          // Up to three equal bytes are emitted as they are fetched; a fourth equal byte is
          // followed by a count, giving a run of count + 4. state_out_len holds how many copies of
          // state_out_ch are still to be written.
          s.state_out_len = 1;
          s.state_out_ch = ( byte )s.k0;
          BZ_GET_FAST( ref s, ref k1 ); 
          
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          // A different byte ends the run; it becomes k0, and the loop then writes the pending
          // copies.
          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 2;
          BZ_GET_FAST( ref s, ref k1 );
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 3;
          BZ_GET_FAST( ref s, ref k1 );
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 )
          {
            s.k0 = k1;
            continue;
          }

          BZ_GET_FAST( ref s, ref k1 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          // Example: fetched bytes a a a a 3 give state_out_len 7, and the byte after the count
          // becomes the next k0.
          s.state_out_len = k1 + 4;
          BZ_GET_FAST( ref s, ref s.k0 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s);
          s.k0 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
        }
      }
      else
      {
        // The non-randomised fast path works on local copies of the state and writes them all back
        // after the loop, so every exit from the loop must reach that write-back.
        uint c_calculatedBlockCRC = s.calculatedBlockCRC;
        byte c_state_out_ch = s.state_out_ch;
        int c_state_out_len = s.state_out_len;
        int c_nblock_used = s.nblock_used;
        int c_k0 = s.k0;
        uint[] c_tt = s.tt;
        uint c_tPos = s.tPos;
        byte[] c_next_out = s.strm.next_out;
        uint c_next_out_index = s.strm.next_out_index;
        uint c_avail_out = s.strm.avail_out;
        uint avail_out_INIT = s.strm.avail_out;

        int c_save_nblock_pp = s.save_nblock + 1;
        bool stop = false;

        // GET FAST 
        while( true )
        {
          // try to finish existing run
          if( c_state_out_len > 0 )
          {
            // Write all but the last copy of the run; if output space runs out, stop with the
            // remaining count kept in c_state_out_len.
            while( true )
            {
              if( c_avail_out == 0 )
              {
                stop = true;
                break;
              }
              if( c_state_out_len == 1 ) break;
              c_next_out[ c_next_out_index ] = c_state_out_ch;
              CRCTable.BZ_UPDATE_CRC( ref c_calculatedBlockCRC, c_state_out_ch );
              c_state_out_len--;
              c_next_out_index++;
              c_avail_out--;
            }
            if( stop ) break;
            // The last copy is written separately; with no space left, it stays pending as a
            // length of 1.
            if( c_avail_out == 0 )
            {
              c_state_out_len = 1;
              break;
            }
            c_next_out[ c_next_out_index ] = c_state_out_ch;
            CRCTable.BZ_UPDATE_CRC( ref c_calculatedBlockCRC, c_state_out_ch );
            c_next_out_index++;
            c_avail_out--;
          }

          // output single bytes until a run of at least two starts
          while( true )
          {
            // End of block: nothing is pending, so the caller sees state_out_len 0.
            if( c_nblock_used == c_save_nblock_pp )
            {
              c_state_out_len = 0;
              stop = true;
              break;
            }
            c_state_out_ch = (byte)c_k0;
            BZ_GET_FAST_C( ref c_tt, ref c_tPos, ref k1 );
            c_nblock_used++;
            // Two equal bytes start a run unless the second one was the block's last position.
            if( k1 == c_k0 && c_nblock_used != c_save_nblock_pp ) break;
            if( k1 != c_k0 ) c_k0 = k1;
            // Space ran out after a fetch, so the byte is kept as a pending run of 1 and written
            // on the next call.
            if( c_avail_out == 0 )
            {
              c_state_out_len = 1;
              stop = true;
              break;
            }
            c_next_out[ c_next_out_index ] = c_state_out_ch;
            CRCTable.BZ_UPDATE_CRC( ref c_calculatedBlockCRC, c_state_out_ch );
            c_next_out_index++;
            c_avail_out--;
          }
          if( stop ) break;

          // The second equal byte is already counted; further equal fetches extend the run to 3,
          // or to count + 4 after the fourth.
          c_state_out_len = 2;
          BZ_GET_FAST_C( ref c_tt, ref c_tPos, ref k1 );
          c_nblock_used++;
          if( c_nblock_used == c_save_nblock_pp ) continue;
          if( k1 != c_k0 ) { c_k0 = k1; continue; }

          c_state_out_len = 3;
          BZ_GET_FAST_C( ref c_tt, ref c_tPos, ref k1 );
          c_nblock_used++;
          if( c_nblock_used == c_save_nblock_pp ) continue;
          if( k1 != c_k0 ) { c_k0 = k1; continue; }

          BZ_GET_FAST_C( ref c_tt, ref c_tPos, ref k1 );
          c_nblock_used++;
          c_state_out_len = k1 + 4;
          BZ_GET_FAST_C( ref c_tt, ref c_tPos, ref c_k0 );
          c_nblock_used++;
        }

        // total_out grows by the output space consumed during this call.
        s.strm.total_out += avail_out_INIT - c_avail_out;

        s.calculatedBlockCRC = c_calculatedBlockCRC;
        s.state_out_ch = c_state_out_ch;
        s.state_out_len = c_state_out_len;
        s.nblock_used = c_nblock_used;
        s.k0 = c_k0;
        s.tt = c_tt;
        s.tPos = c_tPos;
        s.strm.next_out_index = c_next_out_index;
        s.strm.avail_out = c_avail_out;
      }
    }

    /// <summary>
    /// Binary search for the largest nb with cftab[nb] &lt;= indx, keeping cftab[nb] &lt;= indx
    /// &lt; cftab[na]; for example, if cftab[97] = 10 and cftab[98] = 15, index 12 returns 97.
    /// </summary>
    private static Int32 BZ2_indexIntoF( UInt32 indx, ref Int32[] cftab )
    {
      Int32 nb;
      Int32 na;
      Int32 mid;
      nb = 0;
      na = 256;
      do
      {
        mid = ( nb + na ) >> 1;
        if( indx >= cftab[ mid ] ) nb = mid;
        else na = mid;
      }
      while( na - nb != 1 );
      return nb;
    }

    private static void unRLE_obuf_to_output_SMALL( ref DState s )
    {
      byte k1 = 0;

      // Same run decoding as the fast path, but each step reads through BZ_GET_SMALL and updates
      // the DState fields directly.
      if( s.blockRandomised != 0 )
      {
        while( true )
        {
          if( s.strm.avail_out == 0 )
            return;
          if( s.state_out_len != 0 )
          {
            s.strm.next_out[ s.strm.next_out_index ] = s.state_out_ch;
            CRCTable.BZ_UPDATE_CRC( ref s.calculatedBlockCRC, s.state_out_ch );
            s.state_out_len--;
            s.strm.next_out_index++;
            s.strm.avail_out--;
            s.strm.total_out += 1;
            continue;
          }

          if( s.nblock_used == s.save_nblock + 1 )
            return;

          s.state_out_len = 1;
          s.state_out_ch = ( byte )s.k0;
          BZ_GET_SMALL( ref s, ref k1 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 2;
          BZ_GET_SMALL( ref s, ref k1 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 3;
          BZ_GET_SMALL( ref s, ref k1 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 )
          {
            s.k0 = k1; continue;
          }

          BZ_GET_SMALL( ref s, ref k1 ); 
          RandTable.BZ_RAND_UPD_MASK( ref s );
          k1 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
          s.state_out_len = k1 + 4;
          BZ_GET_SMALL( ref s, ref s.k0 );
          RandTable.BZ_RAND_UPD_MASK( ref s);
          s.k0 ^= (byte)RandTable.BZ_RAND_MASK( ref s );
          s.nblock_used++;
        }
      }
      else
      {
        // Without randomisation the loop matches the one above, minus the mask updates and XORs.
        while( true )
        {
          if( s.strm.avail_out == 0 )
            return;
          if( s.state_out_len != 0 )
          {
            s.strm.next_out[ s.strm.next_out_index ] = s.state_out_ch;
            CRCTable.BZ_UPDATE_CRC( ref s.calculatedBlockCRC, s.state_out_ch );
            s.state_out_len--;
            s.strm.next_out_index++;
            s.strm.avail_out--;
            s.strm.total_out += 1;
            continue;
          }
          if( s.nblock_used == s.save_nblock + 1 )
            return;

          s.state_out_len = 1;
          s.state_out_ch = ( byte )s.k0;
          BZ_GET_SMALL( ref s, ref k1 ); 
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 2;
          BZ_GET_SMALL( ref s, ref k1 ); 
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 ) { s.k0 = k1; continue; };

          s.state_out_len = 3;
          BZ_GET_SMALL( ref s, ref k1 ); 
          s.nblock_used++;
          if( s.nblock_used == s.save_nblock + 1 )
            continue;

          if( k1 != s.k0 )
          {
            s.k0 = k1; continue;
          }

          BZ_GET_SMALL( ref s, ref k1 ); 
          s.nblock_used++;
          s.state_out_len = k1 + 4;
          BZ_GET_SMALL( ref s, ref s.k0 ); 
          s.nblock_used++;
        }
      }
    }
  } // class
}  //namespace
