namespace Xceed.Compression.CompressionEngine.Managed
{
  internal partial class InfTrees
  {
    // Builds the decoding tables for the code lengths b[start..start+n). Symbols below nSimple are
    // literals (256 is end-of-block); the others take their base and extra bits from _base and extra.
    // t receives a fresh array holding the root table at 0 and its sub-tables after it; a link
    // entry's _base is the offset of its sub-table from the link entry. exop: 0 literal, 32 | n a
    // length or distance with n extra bits, 64 end-of-block, 1..15 the bits of a sub-table, 128 invalid.
    // Returns Z_OK, Z_BUF_ERROR for an incomplete code, Z_DATA_ERROR for an oversubscribed one.
    internal static ReturnCode huft_build( uint[] b, uint start, uint n, uint nSimple, uint[] _base, uint[] extra,
      ref inflate_huft[] t, ref uint m, inflate_huft[] hp, ref uint hn, uint[] v )
    {
      const int BMAX = ( int )Constant.BMAX;
      // Indexed by code length 0..BMAX.
      uint[] c = new uint[ BMAX + 1 ];      // bit length count table
      uint[] x = new uint[ BMAX + 1 ];      // bit offsets, then code stack
      int[] u = new int[ BMAX ];            // table stack (start indexes in q)
      // Sized for the largest table, then trimmed to the entries used.
      inflate_huft[] q = new inflate_huft[ ( int )Constant.MANY ];
      uint i;
      uint j;
      int k;

      // Generate counts for each bit length.
      for( i = 0; i < n; i++ )
        c[ b[ start + i ] ]++;

      // All lengths are zero, so there is no table: t is null and m is 0 with Z_OK. Callers treat
      // a returned bit count of 0 as empty.
      if( c[ 0 ] == n )  // null input: all zero length codes
      {
        t = null;
        m = 0;
        return ReturnCode.Z_OK;
      }

      // Find the minimum and maximum length, bound m by those.
      int l = ( int )m;
      // The root width starts at the requested m and is clamped to the shortest and longest
      // lengths used. For example, m = 9 with only 5-bit codes gives 5.
      for( j = 1; j <= BMAX; j++ )
        if( c[ j ] != 0 )
          break;
      k = ( int )j;                        // minimum code length
      if( l < ( int )j )
        l = ( int )j;
      for( i = BMAX; i != 0; i-- )
        if( c[ i ] != 0 )
          break;
      int g = ( int )i;                    // maximum code length
      if( l > ( int )i )
        l = ( int )i;
      m = ( uint )l;

      // Adjust the last length count to fill out the codes, if needed.
      int y;
      // y counts the bit patterns still free at each length, and a negative count means
      // oversubscribed. For example, three 1-bit codes give 2 - 3 < 0. What is left over is added
      // to the longest length as codes without values, which become invalid entries.
      for( y = 1 << ( int )j; j < i; j++, y <<= 1 )
        if( ( y -= ( int )c[ j ] ) < 0 )
          return ReturnCode.Z_DATA_ERROR;
      if( ( y -= ( int )c[ i ] ) < 0 )
        return ReturnCode.Z_DATA_ERROR;
      c[ i ] += ( uint )y;

      // Generate the starting offsets into the value table for each length.
      x[ 1 ] = j = 0;
      for( int p = 1; p < g; p++ )
        x[ p + 1 ] = ( j += c[ p ] );

      // Make a table of values in order of bit lengths.
      for( i = 0; i < n; i++ )
        if( ( j = b[ start + i ] ) != 0 )
          v[ x[ j ]++ ] = i;
      // Only symbols with non-zero lengths are counted, so the padding codes added above fall past
      // nv.
      uint nv = x[ g ];                    // number of values in v

      // Generate the Huffman codes and for each, make the table entries.
      x[ 0 ] = i = 0;                      // first Huffman code is zero
      uint pv = 0;                         // next value in v
      int h = -1;                          // no tables yet: level -1
      int w = -l;                          // bits decoded == (l * h)
      uint z = 0;                          // entries in the current table
      int qt = 0;                          // start of the current table in q
      hn = 0;

      for( ; k <= g; k++ )
      {
        uint a = c[ k ];
        while( a-- != 0 )
        {
          // Here i is the Huffman code of length k bits for value v[pv]: make tables up to the required level.
          while( k > w + l )
          {
            // The current code is longer than the bits covered so far, so open a table one level
            // deeper.
            h++;
            w += l;

            // Compute the minimum size table less than or equal to l bits.
            z = ( uint )( g - w );
            z = z > ( uint )l ? ( uint )l : z;
            uint f;
            // Start with k - w bits and grow the table while the longer codes would still fill it;
            // f counts the entries not yet covered.
            if( ( f = 1u << ( int )( j = ( uint )( k - w ) ) ) > a + 1 )
            {
              // Too few codes for a k-w bit table: try smaller tables up to z bits.
              f -= a + 1;
              int xp = k;
              if( j < z )
                while( ++j < z )
                {
                  if( ( f <<= 1 ) <= c[ ++xp ] )
                    break;
                  f -= c[ xp ];
                }
            }
            z = 1u << ( int )j;

            // All tables of one build must fit in MANY entries.
            if( hn + z > ( uint )Constant.MANY )
              return ReturnCode.Z_DATA_ERROR;
            u[ h ] = qt = ( int )hn;
            hn += z;

            // Connect to the previous table, if there is one.
            if( h != 0 )
            {
              x[ h ] = i;
              // The link sits in the parent table at the parent's bits of i. _base is stored
              // relative to the link, which is how both decoders follow it.
              uint link = ( uint )u[ h - 1 ] + ( i >> ( w - l ) );
              inflate_huft r = new inflate_huft();
              r.bits = ( byte )l;
              r.exop = ( byte )j;
              r._base = ( uint )qt - link;
              q[ link ] = r;
            }
          }

          // Set up the table entry.
          inflate_huft e = new inflate_huft();
          // Bits are counted from the start of this table level.
          e.bits = ( byte )( k - w );
          if( pv >= nv )
          {
            e.exop = 128;                  // out of values: invalid code
          }
          else if( v[ pv ] < nSimple )
          {
            // With nSimple 257, symbols below 256 are literals and 256 is end-of-block.
            e.exop = ( byte )( v[ pv ] < 256 ? 0 : 64 );
            e._base = v[ pv++ ];
          }
          else
          {
            uint ex = extra[ v[ pv ] - nSimple ];
            // An extra-bits value of 128 or more in the tables marks an unused symbol as invalid.
            e.exop = ( byte )( ex >= 128 ? 128 : 32 | ex );
            e._base = _base[ v[ pv++ ] - nSimple ];
          }

          // Fill the code-like entries with e.
          uint fill = 1u << ( k - w );
          // Codes are read low bit first, so a code shorter than the table fills every entry whose
          // low bits match it. For example, a 2-bit code in an 8-entry table fills j and j + 4.
          for( j = i >> w; j < z; j += fill )
            q[ qt + j ] = e;

          // Backwards increment the k-bit code i.
          for( j = 1u << ( k - 1 ); ( i & j ) != 0; j >>= 1 )
            i ^= j;
          i ^= j;

          // Back up over finished tables.
          while( ( i & ( ( 1u << w ) - 1 ) ) != x[ h ] )
          {
            h--;
            w -= l;
          }
        }
      }

      // Trim to the entries used; hn is the total across all levels.
      System.Array.Resize( ref q, ( int )hn );
      t = q;

      // Return Z_BUF_ERROR if we were given an incomplete table.
      return y != 0 && g != 1 ? ReturnCode.Z_BUF_ERROR : ReturnCode.Z_OK;
    }
  }
}
