namespace Xceed.Compression.CompressionEngine.Managed
{
  internal partial class XDeflate
  {
    // Sets match_start to the longest match starting at cur_match and returns its length, which is
    // at most lookahead. Matches shorter than or equal to prev_length are discarded.
    private static uint longest_match( internal_state s, uint cur_match )
    {
      byte[] window = s.window;
      uint chain_length = s.max_chain_length;
      uint scan = s.strstart;
      uint best_len = s.prev_length;
      uint nice_match = ( uint )s.nice_match;
      uint limit = s.strstart > s.max_dist ? s.strstart - s.max_dist : 0;
      uint strend = s.strstart + s.max_match;

      // Do not waste too much time if we already have a good match.
      if( s.prev_length >= s.good_match )
        chain_length >>= 2;

      if( nice_match > s.lookahead )
        nice_match = s.lookahead;

      do
      {
        uint match = cur_match;

        // Skip to the next match if the match length cannot increase or if the match length is less than 2.
        if( window[ match + best_len ] != window[ scan + best_len ] ||
            window[ match + best_len - 1 ] != window[ scan + best_len - 1 ] ||
            window[ match ] != window[ scan ] ||
            window[ match + 1 ] != window[ scan + 1 ] )
          continue;

        uint len = 2;
        while( scan + len < strend && window[ scan + len ] == window[ match + len ] )
          len++;

        if( len > best_len )
        {
          s.match_start = cur_match;
          best_len = len;
          if( len >= nice_match )
            break;
        }
      } while( ( cur_match = ( s.method == InfTrees.DEFLATE64 ? s.prev64[ cur_match & s.w_mask ] : s.prev[ cur_match & s.w_mask ] ) ) > limit
               && --chain_length != 0 );

      return best_len <= s.lookahead ? best_len : s.lookahead;
    }

    // Deflate64: the same search over the 64 KiB window, with matches up to max_match.
    private static uint longest_match64( internal_state s, uint cur_match )
    {
      return longest_match( s, cur_match );
    }

    // Saves a literal (dist 0, lc the byte) or a match (lc = length - MIN_MATCH) in the symbol buffers
    // and returns true when the current block must be flushed.
    private static bool _tr_tally( internal_state s, uint dist, uint lc )
    {
      int index = 2 * ( int )s.last_lit;
      s.pending_buf[ s.d_buf + index ] = ( byte )dist;
      s.pending_buf[ s.d_buf + index + 1 ] = ( byte )( dist >> 8 );
      s.pending_buf[ s.l_buf + index ] = ( byte )lc;
      s.pending_buf[ s.l_buf + index + 1 ] = ( byte )( lc >> 8 );
      s.last_lit++;

      if( dist == 0 )
      {
        s.dyn_ltree[ lc ].fc++;
      }
      else
      {
        s.matches++;
        s.dyn_ltree[ Tree.l_code( s, lc ) + ( int )Constant.LITERALS + 1 ].fc++;
        s.dyn_dtree[ Tree.d_code( dist - 1 ) ].fc++;
      }

      // The block output overlays the symbol buffers: Deflate64 symbols can take up to 60 bits, so its
      // blocks are cut at a quarter of the buffer to keep the output behind the symbols still to be read.
      return s.last_lit == ( s.method == InfTrees.DEFLATE64 ? s.lit_bufsize / 4 : s.lit_bufsize ) - 1;
    }
  }
}
