/*
 * Codes one bzip2 block held in EState s. BZ2_compressBlock finishes the block CRC and folds it
 * into the combined CRC, then sorts the block. It writes the stream header (first block only), the
 * block header, the CRC and origPtr, then calls generateMTFValues and sendMTFValues; the last
 * block also gets the end marker, the combined CRC and a flush of the pending bits.
 * generateMTFValues fills mtfv and mtfFreq, and sendMTFValues reads them to build and write the
 * Huffman tables and the coded symbols. Every bit goes through bsW, which keeps pending bits in
 * bsBuff, most significant first, and writes whole bytes to zbits at zbits_index + numZ.
 */
#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for compressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    // The block coder (compress.c): MTF and run coding of the sorted block, the Huffman
    // tables and the bit writer. bSmallSig leaves out the "BZh" stream signature.
    internal static class Compress
    {
      /// <summary>
      /// Starting costs of the initial tables: a symbol inside a table's slice of the alphabet
      /// costs 0 and any other costs 15, so the first pass of sendMTFValues picks tables by slice.
      /// </summary>
      private const Int32 BZ_LESSER_ICOST = 0;
      private const Int32 BZ_GREATER_ICOST = 15;

      internal static void BZ2_compressBlock( ref EState s, bool is_last_block )
      {
        if( s.nblock > 0 )
        {
          CRCTable.BZ_FINALISE_CRC( ref s.blockCRC );
          // Rotates the combined CRC left by one bit, then XORs in this block's CRC; for example
          // 0x80000001 becomes 0x00000003 before the XOR.
          s.combinedCRC = ( s.combinedCRC << 1 ) | ( s.combinedCRC >> 31 );
          s.combinedCRC ^= s.blockCRC;
          // From the second block on, the byte count restarts at zero so zbits holds only this
          // block's output; bsBuff and bsLive are not cleared, so bits left over from the previous
          // block go out first.
          if( s.blockNo > 1 ) s.numZ = 0;

          if( s.verbosity >= 2 )
            BZLibCommon.VPrintf( "    block {0}: crc = 0x{1:x8}, combined CRC = 0x{2:x8}, size = {3}\n",
                                 s.blockNo, s.blockCRC, s.combinedCRC, s.nblock );

          // arr1 and origPtr, read further down, come from this sort.
          BlockSort.BZ2_blockSort( ref s );
        }

        // Output bytes go to zbits from offset nblock on, at zbits_index + numZ.
        s.zbits_index = s.nblock;

        // If this is the first block, create the stream header.
        if( s.blockNo == 1 )
        {
          // Only the first block starts with an empty bit buffer.
          s.bsLive = 0;
          s.bsBuff = 0;
          if( s.bSmallSig == ( char )0 )
          {
            bsPutUChar( s, 0x42 );
            bsPutUChar( s, 0x5A );
            bsPutUChar( s, 0x68 );
          }
          // The block size digit: blockSize100k 9 gives 0x39.
          bsPutUChar( s, ( byte )( 0x30 + s.blockSize100k ) );
        }

        if( s.nblock > 0 )
        {
          bsPutUChar( s, 0x31 ); bsPutUChar( s, 0x41 );
          bsPutUChar( s, 0x59 ); bsPutUChar( s, 0x26 );
          bsPutUChar( s, 0x53 ); bsPutUChar( s, 0x59 );

          // The block's CRC, then a single bit: the block is never randomised.
          bsPutUInt32( s, s.blockCRC );
          bsW( s, 1, 0 );

          // origPtr takes 24 bits.
          bsW( s, 24, ( UInt32 )s.origPtr );
          generateMTFValues( s );
          sendMTFValues( s );
        }

        // If this is the last block, add the stream trailer.
        if( is_last_block )
        {
          bsPutUChar( s, 0x17 ); bsPutUChar( s, 0x72 );
          bsPutUChar( s, 0x45 ); bsPutUChar( s, 0x38 );
          bsPutUChar( s, 0x50 ); bsPutUChar( s, 0x90 );
          bsPutUInt32( s, s.combinedCRC );
          if( s.verbosity >= 2 )
            BZLibCommon.VPrintf( "    final combined CRC = 0x{0:x8}\n   ", s.combinedCRC );

          // Flush the last bits.
          while( s.bsLive > 0 )
          {
            s.zbits.WriteByte( s.zbits_index + s.numZ, ( byte )( s.bsBuff >> 24 ) );
            s.numZ++;
            s.bsBuff <<= 8;
            s.bsLive -= 8;
          }
        }
      }

      /// <summary>
      /// Whole bytes are flushed first until fewer than 8 bits are pending, so n up to 24 always
      /// fits in the 32-bit buffer; v is shifted to sit just below the pending bits and must fit in
      /// n bits. Example: bsLive 3, n 5, v 0x16 gives v &lt;&lt; 24 and bsLive 8, and that byte
      /// goes out on the next call.
      /// </summary>
      private static void bsW( EState s, Int32 n, UInt32 v )
      {
        while( s.bsLive >= 8 )
        {
          s.zbits.WriteByte( s.zbits_index + s.numZ, ( byte )( s.bsBuff >> 24 ) );
          s.numZ++;
          s.bsBuff <<= 8;
          s.bsLive -= 8;
        }
        s.bsBuff |= ( v << ( 32 - s.bsLive - n ) );
        s.bsLive += n;
      }

      /// <summary>
      /// Four 8-bit writes, most significant first, since a single 32-bit write would not fit
      /// beside pending bits.
      /// </summary>
      private static void bsPutUInt32( EState s, UInt32 u )
      {
        bsW( s, 8, ( u >> 24 ) & 0xFF );
        bsW( s, 8, ( u >> 16 ) & 0xFF );
        bsW( s, 8, ( u >> 8 ) & 0xFF );
        bsW( s, 8, u & 0xFF );
      }

      private static void bsPutUChar( EState s, byte c )
      {
        bsW( s, 8, c );
      }

      // Writes the run-coded MTF values of the block, in sorted order, to mtfv.
      private static void generateMTFValues( EState s )
      {
        byte[] yy = new byte[ 256 ];
        Int32 i, j;
        Int32 zPend;
        Int32 wr;
        Int32 EOB;

        // unseqToSeq maps each byte in use to its rank among the used bytes, 0 to nInUse-1.
        s.nInUse = 0;
        for( i = 0; i < 256; i++ )
        {
          if( s.inUse[ i ] )
          {
            s.unseqToSeq[ i ] = ( byte )s.nInUse;
            s.nInUse++;
          }
        }
        // MTF position j is written as j+1, and position 0 only as runs, so symbols run up to
        // nInUse and EOB is nInUse+1.
        EOB = s.nInUse + 1;

        for( i = 0; i <= EOB; i++ ) s.mtfFreq[ i ] = 0;

        wr = 0;
        zPend = 0;
        for( i = 0; i < s.nInUse; i++ ) yy[ i ] = ( byte )i;

        for( i = 0; i < s.nblock; i++ )
        {
          byte ll_i;
          // The byte before each sorted rotation, wrapping from 0 to nblock-1: the last column of
          // the sorted rotations.
          j = ( Int32 )s.arr1[ i ] - 1;
          if( j < 0 ) j += s.nblock;
          ll_i = s.unseqToSeq[ s.block.ReadByte( j ) ];

          // The byte is already at the front, so it lengthens the current run of zero positions;
          // the run is written once another byte or the block end comes.
          if( yy[ 0 ] == ll_i )
          {
            zPend++;
          }
          else
          {
            if( zPend > 0 )
            {
              putRun( s, zPend, ref wr );
              zPend = 0;
            }

            // Move ll_i to the front.
            byte rtmp = yy[ 1 ];
            // Shifts yy right by one slot from the front until ll_i is found, so j ends as its old
            // position, at least 1. Example: yy [3,5,7] and ll_i 7 give j 2, yy [7,3,5], and 3 is
            // written.
            yy[ 1 ] = yy[ 0 ];
            j = 1;
            while( ll_i != rtmp )
            {
              byte rtmp2 = rtmp;
              j++;
              rtmp = yy[ j ];
              yy[ j ] = rtmp2;
            }
            yy[ 0 ] = rtmp;
            s.mtfv.WriteUInt16( wr, ( UInt16 )( j + 1 ) ); wr++; s.mtfFreq[ j + 1 ]++;
          }
        }

        // A run still open at the end of the block.
        if( zPend > 0 )
          putRun( s, zPend, ref wr );

        s.mtfv.WriteUInt16( wr, ( UInt16 )EOB ); wr++; s.mtfFreq[ EOB ]++;

        // nMTF counts every symbol written, EOB included, so it is at least 1.
        s.nMTF = wr;
      }

      // A run of zPend zeros, in bijective base 2 with the digits RUNA and RUNB.
      private static void putRun( EState s, Int32 zPend, ref Int32 wr )
      {
        // Example: zPend 5 becomes 4 and gives RUNA, then (4-2)/2 = 1 gives RUNB and the loop
        // ends; read back, RUNA counts 1 and RUNB 2×2, and 1 + 4 = 5.
        zPend--;
        while( true )
        {
          Int32 sym = ( ( zPend & 1 ) != 0 ) ? BZConstants.BZ_RUNB : BZConstants.BZ_RUNA;
          s.mtfv.WriteUInt16( wr, ( UInt16 )sym ); wr++;
          s.mtfFreq[ sym ]++;
          if( zPend < 2 ) break;
          zPend = ( zPend - 2 ) / 2;
        }
      }

      private static void sendMTFValues( EState s )
      {
        Int32 v, t, i, j, gs, ge, totc, bt, bc, iter;
        Int32 nSelectors = 0, alphaSize, minLen, maxLen, selCtr;
        Int32 nGroups;

        Int32[] cost = new Int32[ BZConstants.BZ_N_GROUPS ];

        if( s.verbosity >= 3 )
          BZLibCommon.VPrintf( "      {0} in block, {1} after MTF & 1-2 coding, {2}+2 syms in use\n", s.nblock, s.nMTF, s.nInUse );

        // The alphabet: two run digits, the positions from 2 up, and EOB.
        alphaSize = s.nInUse + 2;
        for( t = 0; t < BZConstants.BZ_N_GROUPS; t++ )
          for( v = 0; v < alphaSize; v++ )
            s.len[ t ][ v ] = BZ_GREATER_ICOST;

        // Decide how many coding tables to use.
        BZLibCommon.AssertH( s.nMTF > 0, 3001 );
        // More symbols, more tables: nMTF 500 gives 3 tables, and 2400 or more gives 6.
        if( s.nMTF < 200 ) nGroups = 2;
        else if( s.nMTF < 600 ) nGroups = 3;
        else if( s.nMTF < 1200 ) nGroups = 4;
        else if( s.nMTF < 2400 ) nGroups = 5;
        else nGroups = 6;

        // Generate an initial set of coding tables, each covering a slice of the alphabet.
        {
          Int32 nPart, remF, tFreq, aFreq;

          nPart = nGroups;
          remF = s.nMTF;
          gs = 0;
          while( nPart > 0 )
          {
            // Each slice takes symbols from gs upward until its frequency reaches an equal share
            // of what is left; tables are filled from number nGroups-1 down, so the highest table
            // covers the lowest symbols.
            tFreq = remF / nPart;
            ge = gs - 1;
            aFreq = 0;
            while( aFreq < tFreq && ge < alphaSize - 1 )
            {
              ge++;
              aFreq += s.mtfFreq[ ge ];
            }

            // For every other slice between the first and the last, the symbol that crossed the
            // share is handed on to the next slice.
            if( ge > gs && nPart != nGroups && nPart != 1 && ( ( nGroups - nPart ) % 2 == 1 ) )
            {
              aFreq -= s.mtfFreq[ ge ];
              ge--;
            }

            for( v = 0; v < alphaSize; v++ )
              s.len[ nPart - 1 ][ v ] = ( byte )( ( v >= gs && v <= ge ) ? BZ_LESSER_ICOST : BZ_GREATER_ICOST );

            nPart--;
            gs = ge + 1;
            remF -= aFreq;
          }
        }

        // Iterate to improve the tables.
        for( iter = 0; iter < BZConstants.BZ_N_ITERS; iter++ )
        {
          for( t = 0; t < nGroups; t++ )
            for( v = 0; v < alphaSize; v++ )
              s.rfreq[ t ][ v ] = 0;

          // Each pass codes the symbols in groups of BZ_G_SIZE, the last possibly shorter, and
          // records one selector per group.
          nSelectors = 0;
          totc = 0;
          gs = 0;
          while( gs < s.nMTF )
          {
            ge = gs + BZConstants.BZ_G_SIZE - 1;
            if( ge >= s.nMTF ) ge = s.nMTF - 1;

            // The cost of this group as coded by each of the coding tables.
            for( t = 0; t < nGroups; t++ ) cost[ t ] = 0;
            for( i = gs; i <= ge; i++ )
            {
              UInt16 icv = s.mtfv.ReadUInt16( i );
              for( t = 0; t < nGroups; t++ ) cost[ t ] += s.len[ t ][ icv ];
            }

            // The best table for this group is recorded in the selector table.
            bc = 999999999; bt = -1;
            // Ties go to the lower table number.
            for( t = 0; t < nGroups; t++ )
              if( cost[ t ] < bc ) { bc = cost[ t ]; bt = t; }
            totc += bc;
            s.selector[ nSelectors ] = ( byte )bt;
            nSelectors++;

            // Only the chosen table's frequencies grow, so each table is rebuilt for the groups
            // that picked it.
            for( i = gs; i <= ge; i++ )
              s.rfreq[ bt ][ s.mtfv.ReadUInt16( i ) ]++;

            gs = ge + 1;
          }
          if( s.verbosity >= 3 )
            BZLibCommon.VPrintf( "      pass {0}: size is {1}\n", iter + 1, totc / 8 );

          // Recompute the tables from the accumulated frequencies (codes of at most 17 bits).
          for( t = 0; t < nGroups; t++ )
            s.huffmanTable.BZ2_hbMakeCodeLengths( s.len[ t ], s.rfreq[ t ], alphaSize, 17 );
        }

        // The counts must fit the 3 and 15 bits they are written in below.
        BZLibCommon.AssertH( nGroups < 8, 3002 );
        BZLibCommon.AssertH( nSelectors < 32768 && nSelectors <= BZConstants.BZ_MAX_SELECTORS, 3003 );

        // MTF values for the selectors.
        {
          byte[] pos = new byte[ BZConstants.BZ_N_GROUPS ];
          byte ll_i, tmp2, tmp;
          for( i = 0; i < nGroups; i++ ) pos[ i ] = ( byte )i;
          // Selectors are written as MTF positions in a list of table numbers: with pos [0,1,2],
          // selector 2 gives 2 and pos becomes [2,0,1].
          for( i = 0; i < nSelectors; i++ )
          {
            ll_i = s.selector[ i ];
            j = 0;
            tmp = pos[ j ];
            while( ll_i != tmp )
            {
              j++;
              tmp2 = tmp;
              tmp = pos[ j ];
              pos[ j ] = tmp2;
            }
            pos[ 0 ] = tmp;
            s.selectorMtf[ i ] = ( byte )j;
          }
        }

        // Assign actual codes for the tables.
        for( t = 0; t < nGroups; t++ )
        {
          // Canonical codes need the shortest and longest length of each table, and every length
          // must lie in 1 to 17.
          minLen = 32;
          maxLen = 0;
          for( i = 0; i < alphaSize; i++ )
          {
            if( s.len[ t ][ i ] > maxLen ) maxLen = s.len[ t ][ i ];
            if( s.len[ t ][ i ] < minLen ) minLen = s.len[ t ][ i ];
          }
          BZLibCommon.AssertH( !( maxLen > 17 ), 3004 );
          BZLibCommon.AssertH( !( minLen < 1 ), 3005 );
          HuffmanTable.BZ2_hbAssignCodes( s.code[ t ], s.len[ t ], minLen, maxLen, alphaSize );
        }

        // The mapping table: which of the 16 ranges of 16 bytes are used, then the bytes used in them.
        {
          bool[] inUse16 = new bool[ 16 ];
          for( i = 0; i < 16; i++ )
            for( j = 0; j < 16; j++ )
              if( s.inUse[ i * 16 + j ] ) inUse16[ i ] = true;

          // One bit per range of 16 byte values, then 16 bits for each range marked used.
          for( i = 0; i < 16; i++ )
            bsW( s, 1, inUse16[ i ] ? 1u : 0u );

          for( i = 0; i < 16; i++ )
            if( inUse16[ i ] )
              for( j = 0; j < 16; j++ )
                bsW( s, 1, s.inUse[ i * 16 + j ] ? 1u : 0u );
        }

        // The selectors, in unary.
        bsW( s, 3, ( UInt32 )nGroups );
        bsW( s, 15, ( UInt32 )nSelectors );
        // Each selector is j one bits followed by a zero: position 2 becomes 110.
        for( i = 0; i < nSelectors; i++ )
        {
          for( j = 0; j < s.selectorMtf[ i ]; j++ ) bsW( s, 1, 1 );
          bsW( s, 1, 0 );
        }

        // The coding tables, as deltas of the code lengths.
        for( t = 0; t < nGroups; t++ )
        {
          // Each length is written as a change from the one before: 10 adds one, 11 takes one away
          // and 0 ends the symbol. Example: curr 5 and length 7 write 10 10 0.
          Int32 curr = s.len[ t ][ 0 ];
          bsW( s, 5, ( UInt32 )curr );
          for( i = 0; i < alphaSize; i++ )
          {
            while( curr < s.len[ t ][ i ] ) { bsW( s, 2, 2 ); curr++; }
            while( curr > s.len[ t ][ i ] ) { bsW( s, 2, 3 ); curr--; }
            bsW( s, 1, 0 );
          }
        }

        // And finally, the block data proper.
        selCtr = 0;
        gs = 0;
        while( gs < s.nMTF )
        {
          ge = gs + BZConstants.BZ_G_SIZE - 1;
          if( ge >= s.nMTF ) ge = s.nMTF - 1;
          // Group k of the block uses selector k, the same grouping as in the passes above, so
          // selCtr must end equal to nSelectors.
          BZLibCommon.AssertH( s.selector[ selCtr ] < nGroups, 3006 );

          byte[] len = s.len[ s.selector[ selCtr ] ];
          Int32[] code = s.code[ s.selector[ selCtr ] ];
          for( i = gs; i <= ge; i++ )
          {
            UInt16 mtfv_i = s.mtfv.ReadUInt16( i );
            // The code of each symbol in its group's table, with its length in bits.
            bsW( s, len[ mtfv_i ], ( UInt32 )code[ mtfv_i ] );
          }

          gs = ge + 1;
          selCtr++;
        }
        BZLibCommon.AssertH( selCtr == nSelectors, 3007 );
      }
    }
  }
}
