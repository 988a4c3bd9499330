#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The bzip2 Huffman code lengths, codes and decoding tables (huffman.c). An instance
  /// holds the work arrays of one compressor.
  /// </summary>
  internal class HuffmanTable
  {
    // Builds code lengths no longer than maxLen; the weight carries the tree depth in its low byte.
    internal void BZ2_hbMakeCodeLengths( byte[] len, Int32[] freq, Int32 alphaSize, Int32 maxLen )
    {
      Int32 nNodes, nHeap, n1, n2, i, j, k;
      bool tooLong;

      for( i = 0; i < alphaSize; i++ )
        m_weight[ i + 1 ] = ( freq[ i ] == 0 ? 1 : freq[ i ] ) << 8;

      while( true )
      {
        nNodes = alphaSize;
        nHeap = 0;

        // Slot 0 is a sentinel of weight 0, lighter than any real node, so UpHeap stops at the
        // root without an index check.
        m_heap[ 0 ] = 0;
        m_weight[ 0 ] = 0;
        m_parent[ 0 ] = -2;

        for( i = 1; i <= alphaSize; i++ )
        {
          m_parent[ i ] = -1;
          nHeap++;
          m_heap[ nHeap ] = i;
          this.UpHeap( nHeap );
        }

        BZLibCommon.AssertH( nHeap < ( BZLib.BZConstants.BZ_MAX_ALPHA_SIZE + 2 ), 2001 );

        while( nHeap > 1 )
        {
          n1 = m_heap[ 1 ]; m_heap[ 1 ] = m_heap[ nHeap ]; nHeap--; this.DownHeap( 1, nHeap );
          n2 = m_heap[ 1 ]; m_heap[ 1 ] = m_heap[ nHeap ]; nHeap--; this.DownHeap( 1, nHeap );
          nNodes++;
          m_parent[ n1 ] = m_parent[ n2 ] = nNodes;
          // The parent weight is the sum of both frequencies, with a depth one more than the
          // deeper child, so ties between equal frequencies favour the shallower subtree.
          m_weight[ nNodes ] = ( ( m_weight[ n1 ] & ~0xFF ) + ( m_weight[ n2 ] & ~0xFF ) ) |
                               ( 1 + Math.Max( m_weight[ n1 ] & 0xFF, m_weight[ n2 ] & 0xFF ) );
          m_parent[ nNodes ] = -1;
          nHeap++;
          m_heap[ nHeap ] = nNodes;
          this.UpHeap( nHeap );
        }

        BZLibCommon.AssertH( nNodes < ( BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ), 2002 );

        tooLong = false;
        for( i = 1; i <= alphaSize; i++ )
        {
          j = 0;
          k = i;
          while( m_parent[ k ] >= 0 ) { k = m_parent[ k ]; j++; }
          len[ i - 1 ] = ( byte )j;
          if( j > maxLen ) tooLong = true;
        }

        if( !tooLong ) break;

        // Flatten the frequencies and try again.
        for( i = 1; i <= alphaSize; i++ )
        {
          j = m_weight[ i ] >> 8;
          // Halving each frequency (plus 1, so none reaches zero) narrows the spread between
          // symbols and gives a shallower tree on the next pass; 9 becomes 5 and 1 stays 1.
          j = 1 + ( j / 2 );
          m_weight[ i ] = j << 8;
        }
      }
    }

    internal static void BZ2_hbAssignCodes( Int32[] code, byte[] length, Int32 minLen, Int32 maxLen, Int32 alphaSize )
    {
      Int32 vec = 0;
      for( Int32 n = minLen; n <= maxLen; n++ )
      {
        for( Int32 i = 0; i < alphaSize; i++ )
          if( length[ i ] == n ) { code[ i ] = vec; vec++; }
        // Doubling after each length keeps the codes canonical and prefix-free: the codes of one
        // length start just past the prefixes taken by the shorter lengths.
        vec <<= 1;
      }
    }

    internal static void BZ2_hbCreateDecodeTables( Int32[] limit, Int32[] bases, Int32[] perm, byte[] length,
                                                   Int32 minLen, Int32 maxLen, Int32 alphaSize )
    {
      Int32 pp, i, j, vec;

      pp = 0;
      for( i = minLen; i <= maxLen; i++ )
        for( j = 0; j < alphaSize; j++ )
          if( length[ j ] == i ) { perm[ pp ] = j; pp++; }

      for( i = 0; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ ) bases[ i ] = 0;
      // Counting at length + 1 makes the running sum below leave in bases[i] the number of symbols
      // shorter than i.
      for( i = 0; i < alphaSize; i++ ) bases[ length[ i ] + 1 ]++;

      for( i = 1; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ ) bases[ i ] += bases[ i - 1 ];

      for( i = 0; i < BZLib.BZConstants.BZ_MAX_CODE_LEN; i++ ) limit[ i ] = 0;
      vec = 0;

      for( i = minLen; i <= maxLen; i++ )
      {
        vec += ( bases[ i + 1 ] - bases[ i ] );
        limit[ i ] = vec - 1;
        vec <<= 1;
      }
      for( i = minLen + 1; i <= maxLen; i++ )
        bases[ i ] = ( ( limit[ i - 1 ] + 1 ) << 1 ) - bases[ i ];
    }

    private void UpHeap( Int32 z )
    {
      Int32 zz = z;
      Int32 tmp = m_heap[ zz ];
      // Ends at the root at the latest, because slot 0 holds the weight-0 sentinel.
      while( m_weight[ tmp ] < m_weight[ m_heap[ zz >> 1 ] ] )
      {
        m_heap[ zz ] = m_heap[ zz >> 1 ];
        zz >>= 1;
      }
      m_heap[ zz ] = tmp;
    }

    private void DownHeap( Int32 z, Int32 nHeap )
    {
      Int32 zz = z;
      Int32 tmp = m_heap[ zz ];
      while( true )
      {
        Int32 yy = zz << 1;
        if( yy > nHeap ) break;
        if( yy < nHeap && m_weight[ m_heap[ yy + 1 ] ] < m_weight[ m_heap[ yy ] ] ) yy++;
        if( m_weight[ tmp ] < m_weight[ m_heap[ yy ] ] ) break;
        m_heap[ zz ] = m_heap[ yy ];
        zz = yy;
      }
      m_heap[ zz ] = tmp;
    }

    private Int32[] m_heap = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE + 2 ];
    private Int32[] m_weight = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ];
    private Int32[] m_parent = new Int32[ BZLib.BZConstants.BZ_MAX_ALPHA_SIZE * 2 ];
  }
}
