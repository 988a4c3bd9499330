/*
 * Decodes a bzip2 stream held in DState s as a resumable state machine. BZ2_decompress reads the
 * stream and block headers, the mapping table, the selectors and the code lengths, then the
 * block's symbols; whenever GetBits finds no input it returns BZ_OK, and the caller can feed more
 * input and call again in the same state. Once the code lengths are in, StartBlockData builds the
 * decoding tables and the MTF list. StartMtfVal and GetMtfVal then decode one symbol at a time,
 * AddRunDigit adds up run lengths, and MoveToFront turns positions into bytes stored in tt, or in
 * ll16 in small mode. At EOB, EndBlockData builds the inverse BWT links and the first output byte;
 * after the end marker and combined CRC the state becomes BZ_X_IDLE and the call returns
 * BZ_STREAM_END. A call made in BZ_X_OUTPUT or BZ_X_IDLE falls to the default case and returns
 * BZ_SEQUENCE_ERROR.
 */
#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for decompressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    // The block decoder (decompress.c). Each state reads what it needs from the bit buffer and
    // returns BZ_OK when the input runs out, to resume in the same state on the next call; the
    // loop variables live in the save_* fields. bSmallSig streams start at BZ_X_MAGIC_4.
    internal static class Decompress
    {
      /// <summary>
      /// Indexed by the state minus BZ_X_MAGIC_1, so the BZ_X_BLKHDR states must follow the four
      /// BZ_X_MAGIC states in the enum; slot 3 is never compared, because the block size byte is
      /// checked separately.
      /// </summary>
      private static readonly byte[] Signature = new byte[] { 0x42, 0x5A, 0x68, 0, 0x31, 0x41, 0x59, 0x26, 0x53, 0x59 };
      /// <summary>
      /// The end marker without its first byte, 0x17, which the BZ_X_BLKHDR_1 case takes.
      /// </summary>
      private static readonly byte[] EndSignature = new byte[] { 0x72, 0x45, 0x38, 0x50, 0x90 };

      internal static BZReturnValue BZ2_decompress( ref DState s )
      {
        Int32 uc;
        Int32 i, j;

        while( true )
        {
          switch( s.state )
          {
            case BZDecompressionState.BZ_X_MAGIC_1:
            case BZDecompressionState.BZ_X_MAGIC_2:
            case BZDecompressionState.BZ_X_MAGIC_3:
              // Each case reads what it needs and, if the input runs out, returns BZ_OK with the
              // state unchanged; GetBits keeps the bytes it has already taken, so nothing is lost
              // on resume.
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              if( uc != Signature[ s.state - BZDecompressionState.BZ_X_MAGIC_1 ] ) return BZReturnValue.BZ_DATA_ERROR_MAGIC;
              // state++ relies on the enum listing these states in stream order.
              s.state++;
              break;

            case BZDecompressionState.BZ_X_MAGIC_4:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              // A digit 1 to 9; 0x39 gives blocks of up to 900000 bytes.
              if( uc < 0x31 || uc > 0x39 ) return BZReturnValue.BZ_DATA_ERROR_MAGIC;
              s.blockSize100k = uc - 0x30;
              if( s.smallDecompress )
              {
                // Small mode keeps 16 bits per entry in ll16 and 4 more in ll4, two entries per
                // byte, rounded up: blockSize100k 1 gives 50000 bytes.
                s.ll16 = new UInt16[ s.blockSize100k * 100000 ];
                s.ll4 = new byte[ ( 1 + s.blockSize100k * 100000 ) >> 1 ];
              }
              else
                s.tt = new UInt32[ s.blockSize100k * 100000 ];
              s.state = BZDecompressionState.BZ_X_BLKHDR_1;
              break;

            case BZDecompressionState.BZ_X_BLKHDR_1:
            case BZDecompressionState.BZ_X_BLKHDR_2:
            case BZDecompressionState.BZ_X_BLKHDR_3:
            case BZDecompressionState.BZ_X_BLKHDR_4:
            case BZDecompressionState.BZ_X_BLKHDR_5:
            case BZDecompressionState.BZ_X_BLKHDR_6:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              // 0x17 in place of the first block header byte starts the end marker; its first byte
              // is already read, so the state jumps to BZ_X_ENDHDR_2.
              if( uc == 0x17 && s.state == BZDecompressionState.BZ_X_BLKHDR_1 )
              {
                s.state = BZDecompressionState.BZ_X_ENDHDR_2;
                break;
              }
              if( uc != Signature[ s.state - BZDecompressionState.BZ_X_MAGIC_1 ] ) return BZReturnValue.BZ_DATA_ERROR;
              s.state++;
              // All six header bytes are in, so a new block begins.
              if( s.state == BZDecompressionState.BZ_X_BCRC_1 )
              {
                s.currBlockNo++;
                if( s.verbosity >= 2 )
                  BZLibCommon.VPrintf( "\n    [{0}: huff+mtf ", s.currBlockNo );
              }
              break;

            case BZDecompressionState.BZ_X_BCRC_1:
            case BZDecompressionState.BZ_X_BCRC_2:
            case BZDecompressionState.BZ_X_BCRC_3:
            case BZDecompressionState.BZ_X_BCRC_4:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              // The stored CRC is built from four bytes, most significant first.
              s.storedBlockCRC = ( s.storedBlockCRC << 8 ) | ( UInt32 )uc;
              s.state++;
              break;

            case BZDecompressionState.BZ_X_RANDBIT:
              // The randomised bit is read by EndBlockData; origPtr is cleared here before its
              // three bytes are shifted in.
              if( !GetBits( s, 1, out s.blockRandomised ) ) return BZReturnValue.BZ_OK;
              s.origPtr = 0;
              s.state = BZDecompressionState.BZ_X_ORIGPTR_1;
              break;

            case BZDecompressionState.BZ_X_ORIGPTR_1:
            case BZDecompressionState.BZ_X_ORIGPTR_2:
            case BZDecompressionState.BZ_X_ORIGPTR_3:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              s.origPtr = ( s.origPtr << 8 ) | uc;
              s.state++;
              // A first bound on origPtr, checked once its third byte is in; EndBlockData later
              // requires it to be below the block's length.
              if( s.state == BZDecompressionState.BZ_X_MAPPING_1 && s.origPtr > 10 + 100000 * s.blockSize100k )
                return BZReturnValue.BZ_DATA_ERROR;
              break;

            // The mapping table: 16 bits for the ranges of 16 bytes in use, then 16 bits for each such range.
            case BZDecompressionState.BZ_X_MAPPING_1:
              // Bit 15 - i is range i, so the first bit read is range 0, bytes 0 to 15.
              if( !GetBits( s, 16, out uc ) ) return BZReturnValue.BZ_OK;
              for( i = 0; i < 16; i++ )
                s.inUse16[ i ] = ( ( uc >> ( 15 - i ) ) & 1 ) != 0;
              for( i = 0; i < 256; i++ )
                s.inUse[ i ] = false;
              s.save_i = 0;
              s.state = BZDecompressionState.BZ_X_MAPPING_2;
              break;

            case BZDecompressionState.BZ_X_MAPPING_2:
              // save_i keeps the range reached, so a call resumed after running out of input skips
              // the ranges already read.
              for( ; s.save_i < 16; s.save_i++ )
              {
                if( !s.inUse16[ s.save_i ] )
                  continue;
                if( !GetBits( s, 16, out uc ) ) return BZReturnValue.BZ_OK;
                for( j = 0; j < 16; j++ )
                  s.inUse[ s.save_i * 16 + j ] = ( ( uc >> ( 15 - j ) ) & 1 ) != 0;
              }
              // seqToUnseq undoes the encoder's mapping: rank k among the used bytes gives the
              // byte value.
              s.nInUse = 0;
              for( i = 0; i < 256; i++ )
              {
                if( s.inUse[ i ] )
                {
                  s.seqToUnseq[ s.nInUse ] = ( byte )i;
                  s.nInUse++;
                }
              }
              if( s.nInUse == 0 ) return BZReturnValue.BZ_DATA_ERROR;
              // The alphabet: two run digits, the positions, and EOB at nInUse + 1.
              s.save_alphaSize = s.nInUse + 2;
              s.state = BZDecompressionState.BZ_X_SELECTOR_1;
              break;

            case BZDecompressionState.BZ_X_SELECTOR_1:
              if( !GetBits( s, 3, out s.save_nGroups ) ) return BZReturnValue.BZ_OK;
              if( s.save_nGroups < 2 || s.save_nGroups > BZConstants.BZ_N_GROUPS ) return BZReturnValue.BZ_DATA_ERROR;
              s.state = BZDecompressionState.BZ_X_SELECTOR_2;
              break;

            case BZDecompressionState.BZ_X_SELECTOR_2:
              if( !GetBits( s, 15, out s.save_nSelectors ) ) return BZReturnValue.BZ_OK;
              if( s.save_nSelectors < 1 || s.save_nSelectors > BZConstants.BZ_MAX_SELECTORS ) return BZReturnValue.BZ_DATA_ERROR;
              s.save_i = 0;
              s.save_j = 0;
              s.state = BZDecompressionState.BZ_X_SELECTOR_3;
              break;

            // The selectors, in unary, as MTF values of the table numbers.
            case BZDecompressionState.BZ_X_SELECTOR_3:
              // Each 1 bit adds to save_j and a 0 bit stores it as one selector; a run of ones as
              // long as nGroups is an error.
              while( s.save_i < s.save_nSelectors )
              {
                if( !GetBits( s, 1, out uc ) ) return BZReturnValue.BZ_OK;
                if( uc == 0 )
                {
                  s.selectorMtf[ s.save_i ] = ( byte )s.save_j;
                  s.save_i++;
                  s.save_j = 0;
                }
                else if( ++s.save_j >= s.save_nGroups )
                  return BZReturnValue.BZ_DATA_ERROR;
              }
              {
                // Undoes the MTF of the selectors: the list [0,1,2] and value 2 give table 2 and
                // the list [2,0,1].
                byte[] pos = new byte[ BZConstants.BZ_N_GROUPS ];
                for( i = 0; i < s.save_nGroups; i++ ) pos[ i ] = ( byte )i;
                for( i = 0; i < s.save_nSelectors; i++ )
                {
                  j = s.selectorMtf[ i ];
                  byte tmp = pos[ j ];
                  for( ; j > 0; j-- ) pos[ j ] = pos[ j - 1 ];
                  pos[ 0 ] = tmp;
                  s.selector[ i ] = tmp;
                }
              }
              s.save_t = 0;
              s.state = BZDecompressionState.BZ_X_CODING_1;
              break;

            // The coding tables: a 5-bit start length, then for each symbol deltas ending with a 0 bit.
            case BZDecompressionState.BZ_X_CODING_1:
              if( !GetBits( s, 5, out s.save_curr ) ) return BZReturnValue.BZ_OK;
              s.save_i = 0;
              s.state = BZDecompressionState.BZ_X_CODING_2;
              break;

            case BZDecompressionState.BZ_X_CODING_2:
              // After save_alphaSize lengths, the next table's start length is read; after the
              // last table, the block data starts.
              if( s.save_i == s.save_alphaSize )
              {
                s.save_t++;
                if( s.save_t < s.save_nGroups )
                  s.state = BZDecompressionState.BZ_X_CODING_1;
                else if( !StartBlockData( s ) )
                  return BZReturnValue.BZ_DATA_ERROR;
                break;
              }
              // Checked before each bit, so both the 5-bit start and every changed length must
              // stay within 1 to 20.
              if( s.save_curr < 1 || s.save_curr > 20 ) return BZReturnValue.BZ_DATA_ERROR;
              if( !GetBits( s, 1, out uc ) ) return BZReturnValue.BZ_OK;
              if( uc == 0 )
                s.len[ s.save_t ][ s.save_i++ ] = ( byte )s.save_curr;
              else
                s.state = BZDecompressionState.BZ_X_CODING_3;
              break;

            case BZDecompressionState.BZ_X_CODING_3:
              if( !GetBits( s, 1, out uc ) ) return BZReturnValue.BZ_OK;
              // A 1 bit followed by 0 adds one and 1 followed by 1 takes one away, matching the
              // encoder's 10 and 11.
              s.save_curr += ( uc == 0 ) ? 1 : -1;
              s.state = BZDecompressionState.BZ_X_CODING_2;
              break;

            // The MTF values: MTF_1/2 read the first symbol, MTF_3/4 one inside a run, MTF_5/6 one after a byte.
            case BZDecompressionState.BZ_X_MTF_1:
            case BZDecompressionState.BZ_X_MTF_2:
            case BZDecompressionState.BZ_X_MTF_3:
            case BZDecompressionState.BZ_X_MTF_4:
            case BZDecompressionState.BZ_X_MTF_5:
            case BZDecompressionState.BZ_X_MTF_6:
              {
                // GetMtfVal returns BZ_OK to wait for input or BZ_DATA_ERROR; only BZ_RUN_OK gives
                // a symbol.
                BZReturnValue ret = GetMtfVal( s );
                if( ret != BZReturnValue.BZ_RUN_OK ) return ret;
              }
              // BZ_X_MTF_4 means the symbol follows a run digit: RUNA or RUNB adds to the run, and
              // any other symbol ends it first.
              if( s.state == BZDecompressionState.BZ_X_MTF_4 )
              {
                if( s.save_nextSym <= BZConstants.BZ_RUNB )
                {
                  if( !AddRunDigit( s ) ) return BZReturnValue.BZ_DATA_ERROR;
                  break;
                }
                // The run ends: es copies of the front byte.
                s.save_es++;
                // save_es started at -1, so after the digits RUNA, RUNB it is -1 + 1 + 4 = 4, and
                // the increment gives 5 copies; the front of the MTF list is at mtfa[ mtfbase[ 0 ]
                // ].
                uc = s.seqToUnseq[ s.mtfa[ s.mtfbase[ 0 ] ] ];
                s.unzftab[ uc ] += s.save_es;
                // The whole run must fit in the block before any copy is stored.
                if( s.save_nblock + s.save_es > s.save_nblockMAX ) return BZReturnValue.BZ_DATA_ERROR;
                for( ; s.save_es > 0; s.save_es-- )
                {
                  if( s.smallDecompress )
                    s.ll16[ s.save_nblock ] = ( UInt16 )uc;
                  else
                    s.tt[ s.save_nblock ] = ( UInt32 )uc;
                  s.save_nblock++;
                }
              }

              // EOB ends the block, after any run before it has been stored.
              if( s.save_nextSym == s.save_EOB )
                return EndBlockData( s );

              if( s.save_nextSym <= BZConstants.BZ_RUNB )
              {
                // A new run starts, with N the weight of its first digit.
                s.save_es = -1;
                s.save_N = 1;
                if( !AddRunDigit( s ) ) return BZReturnValue.BZ_DATA_ERROR;
                break;
              }

              if( s.save_nblock >= s.save_nblockMAX ) return BZReturnValue.BZ_DATA_ERROR;
              // Symbol s stands for MTF position s - 1, so symbol 2 is position 1.
              uc = s.seqToUnseq[ MoveToFront( s, s.save_nextSym - 1 ) ];
              s.unzftab[ uc ]++;
              if( s.smallDecompress )
                s.ll16[ s.save_nblock ] = ( UInt16 )uc;
              else
                s.tt[ s.save_nblock ] = ( UInt32 )uc;
              s.save_nblock++;
              // Goes on to the next symbol in BZ_X_MTF_5; false here means there are more groups
              // than selectors.
              if( !StartMtfVal( s, BZDecompressionState.BZ_X_MTF_5 ) ) return BZReturnValue.BZ_DATA_ERROR;
              break;

            case BZDecompressionState.BZ_X_ENDHDR_2:
            case BZDecompressionState.BZ_X_ENDHDR_3:
            case BZDecompressionState.BZ_X_ENDHDR_4:
            case BZDecompressionState.BZ_X_ENDHDR_5:
            case BZDecompressionState.BZ_X_ENDHDR_6:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              // Indexed by the state minus BZ_X_ENDHDR_2.
              if( uc != EndSignature[ s.state - BZDecompressionState.BZ_X_ENDHDR_2 ] ) return BZReturnValue.BZ_DATA_ERROR;
              s.state++;
              break;

            case BZDecompressionState.BZ_X_CCRC_1:
            case BZDecompressionState.BZ_X_CCRC_2:
            case BZDecompressionState.BZ_X_CCRC_3:
            case BZDecompressionState.BZ_X_CCRC_4:
              if( !GetBits( s, 8, out uc ) ) return BZReturnValue.BZ_OK;
              s.storedCombinedCRC = ( s.storedCombinedCRC << 8 ) | ( UInt32 )uc;
              // The fourth byte completes the stream.
              if( s.state == BZDecompressionState.BZ_X_CCRC_4 )
              {
                s.state = BZDecompressionState.BZ_X_IDLE;
                return BZReturnValue.BZ_STREAM_END;
              }
              s.state++;
              break;

            default:
              return BZReturnValue.BZ_SEQUENCE_ERROR;
          }
        }
      }

      // GET_BITS: takes n bits from the bit buffer, first filling it from the input a byte at a time.
      private static bool GetBits( DState s, Int32 n, out Int32 v )
      {
        // When the input runs out, returns false without touching bsLive, so the bytes already
        // taken stay in bsBuff for the next call. The n bits returned are the highest of the
        // bsLive bits still unread: with bsLive 3 and n 8, one byte is loaded (11 bits), bits 10
        // down to 3 are taken and 3 are left.
        while( s.bsLive < n )
        {
          if( s.strm.avail_in == 0 )
          {
            v = 0;
            return false;
          }
          s.bsBuff = ( s.bsBuff << 8 ) | s.strm.next_in[ s.strm.next_in_index ];
          s.bsLive += 8;
          s.strm.next_in_index++;
          s.strm.avail_in--;
          s.strm.total_in++;
        }
        s.bsLive -= n;
        v = ( Int32 )( ( s.bsBuff >> s.bsLive ) & ( ( 1u << n ) - 1 ) );
        return true;
      }

      // After the coding tables: the decoding tables, then the MTF list and counters for the block data.
      private static bool StartBlockData( DState s )
      {
        Int32 i, t;
        // Builds the decoding tables (limit, base, perm) for each coding table from its lengths;
        // minLens keeps each table's shortest code for StartMtfVal.
        for( t = 0; t < s.save_nGroups; t++ )
        {
          Int32 minLen = 32;
          Int32 maxLen = 0;
          for( i = 0; i < s.save_alphaSize; i++ )
          {
            if( s.len[ t ][ i ] > maxLen ) maxLen = s.len[ t ][ i ];
            if( s.len[ t ][ i ] < minLen ) minLen = s.len[ t ][ i ];
          }
          HuffmanTable.BZ2_hbCreateDecodeTables( s.limit[ t ], s.m_base[ t ], s.perm[ t ], s.len[ t ], minLen, maxLen, s.save_alphaSize );
          s.minLens[ t ] = minLen;
        }

        s.save_EOB = s.nInUse + 1;
        s.save_nblockMAX = 100000 * s.blockSize100k;
        // groupNo -1 and groupPos 0 make the first StartMtfVal move to group 0.
        s.save_groupNo = -1;
        s.save_groupPos = 0;
        s.save_nblock = 0;

        // unzftab counts each byte value in the block, for EndBlockData.
        for( i = 0; i <= 255; i++ ) s.unzftab[ i ] = 0;

        // The MTF list: 16 rows of 16 at the end of mtfa, the front of row n at mtfbase[ n ].
        Int32 kk = ( Int32 )BZConstants.MTFA_SIZE - 1;
        // The rows are laid out backward from the end of mtfa, entries 0 to 255 in order, which
        // leaves room in front for MoveToFront to move rows down.
        for( Int32 ii = 256 / ( Int32 )BZConstants.MTFL_SIZE - 1; ii >= 0; ii-- )
        {
          for( Int32 jj = ( Int32 )BZConstants.MTFL_SIZE - 1; jj >= 0; jj-- )
          {
            s.mtfa[ kk ] = ( byte )( ii * BZConstants.MTFL_SIZE + jj );
            kk--;
          }
          s.mtfbase[ ii ] = kk + 1;
        }

        return StartMtfVal( s, BZDecompressionState.BZ_X_MTF_1 );
      }

      // The first half of GET_MTF_VAL: the coding table of the next group of 50, and the first code length.
      private static bool StartMtfVal( DState s, BZDecompressionState label1 )
      {
        // Every BZ_G_SIZE symbols, the next selector picks the table; a group beyond nSelectors
        // fails.
        if( s.save_groupPos == 0 )
        {
          s.save_groupNo++;
          if( s.save_groupNo >= s.save_nSelectors ) return false;
          s.save_groupPos = BZConstants.BZ_G_SIZE;
          s.save_gSel = s.selector[ s.save_groupNo ];
          s.save_gMinlen = s.minLens[ s.save_gSel ];
          s.save_gLimit = s.limit[ s.save_gSel ];
          s.save_gPerm = s.perm[ s.save_gSel ];
          s.save_gBase = s.m_base[ s.save_gSel ];
        }
        s.save_groupPos--;
        // The code length starts at the table's shortest.
        s.save_zn = s.save_gMinlen;
        s.state = label1;
        return true;
      }

      // The rest of GET_MTF_VAL: the odd state reads the first zn bits, the even one each further bit.
      // BZ_RUN_OK when save_nextSym holds the symbol; the state is then the even one.
      private static BZReturnValue GetMtfVal( DState s )
      {
        while( true )
        {
          // BZ_X_MTF_1, 3 and 5 lie an even number of states from BZ_X_MTF_1: they read zn bits at
          // once and move to the next state, which then adds one bit at a time, so a resumed call
          // continues at the right step.
          if( ( ( s.state - BZDecompressionState.BZ_X_MTF_1 ) & 1 ) == 0 )
          {
            if( !GetBits( s, s.save_zn, out s.save_zvec ) ) return BZReturnValue.BZ_OK;
            s.state++;
          }
          else
          {
            if( !GetBits( s, 1, out s.save_zj ) ) return BZReturnValue.BZ_OK;
            s.save_zvec = ( s.save_zvec << 1 ) | s.save_zj;
          }
          if( s.save_zn > 20 ) return BZReturnValue.BZ_DATA_ERROR;
          // The canonical-code rule: the code is complete once zvec is at most limit[zn];
          // otherwise one more bit is read.
          if( s.save_zvec <= s.save_gLimit[ s.save_zn ] ) break;
          s.save_zn++;
        }
        // zvec minus base[zn] indexes perm, the symbols in code order; an index outside the
        // alphabet is a data error.
        Int32 k = s.save_zvec - s.save_gBase[ s.save_zn ];
        if( k < 0 || k >= BZConstants.BZ_MAX_ALPHA_SIZE ) return BZReturnValue.BZ_DATA_ERROR;
        s.save_nextSym = s.save_gPerm[ k ];
        return BZReturnValue.BZ_RUN_OK;
      }

      // One RUNA/RUNB digit of a run length, then on to the next symbol.
      private static bool AddRunDigit( DState s )
      {
        // RUNA adds N and RUNB adds 2N, and N doubles with each digit; the cap on N bounds the run
        // length the digits can form.
        if( s.save_N >= 2 * 1024 * 1024 ) return false;
        s.save_es += ( s.save_nextSym + 1 ) * s.save_N;
        s.save_N *= 2;
        return StartMtfVal( s, BZDecompressionState.BZ_X_MTF_3 );
      }

      // Takes entry nn of the MTF list and puts it at the front.
      private static byte MoveToFront( DState s, Int32 nn )
      {
        byte uc;
        Int32 pp, lno, off;
        // A position within the first row: that row is shifted right by one over the taken entry.
        if( nn < BZConstants.MTFL_SIZE )
        {
          pp = s.mtfbase[ 0 ];
          uc = s.mtfa[ pp + nn ];
          for( ; nn > 0; nn-- )
            s.mtfa[ pp + nn ] = s.mtfa[ pp + nn - 1 ];
          s.mtfa[ pp ] = uc;
          return uc;
        }

        // Otherwise, with rows of 16, nn 37 is row 2, offset 5. The entry is cut from its row and
        // that row's start moves up one; then each row from lno down to 1 takes the last entry of
        // the row before it at its front, so rows 0 to lno-1 each start one slot earlier and row 0
        // gets the taken entry in front.
        lno = nn / ( Int32 )BZConstants.MTFL_SIZE;
        off = nn % ( Int32 )BZConstants.MTFL_SIZE;
        pp = s.mtfbase[ lno ] + off;
        uc = s.mtfa[ pp ];
        while( pp > s.mtfbase[ lno ] )
        {
          s.mtfa[ pp ] = s.mtfa[ pp - 1 ];
          pp--;
        }
        s.mtfbase[ lno ]++;
        while( lno > 0 )
        {
          s.mtfbase[ lno ]--;
          s.mtfa[ s.mtfbase[ lno ] ] = s.mtfa[ s.mtfbase[ lno - 1 ] + ( Int32 )BZConstants.MTFL_SIZE - 1 ];
          lno--;
        }
        s.mtfbase[ 0 ]--;
        s.mtfa[ s.mtfbase[ 0 ] ] = uc;
        // Rows drift toward the start of mtfa; once row 0 reaches index 0, all rows are copied
        // back to the end.
        if( s.mtfbase[ 0 ] == 0 )
        {
          // The front row reached the start of mtfa: lay the rows out again at the end.
          Int32 kk = ( Int32 )BZConstants.MTFA_SIZE - 1;
          for( Int32 ii = 256 / ( Int32 )BZConstants.MTFL_SIZE - 1; ii >= 0; ii-- )
          {
            for( Int32 jj = ( Int32 )BZConstants.MTFL_SIZE - 1; jj >= 0; jj-- )
            {
              s.mtfa[ kk ] = s.mtfa[ s.mtfbase[ ii ] + jj ];
              kk--;
            }
            s.mtfbase[ ii ] = kk + 1;
          }
        }
        return uc;
      }

      // After EOB: the inverse BWT vector, then the first byte; the state goes to BZ_X_OUTPUT.
      private static BZReturnValue EndBlockData( DState s )
      {
        Int32 i, j;
        Int32 nblock = s.save_nblock;

        // origPtr must index a stored byte, so an empty block fails here.
        if( s.origPtr < 0 || s.origPtr >= nblock )
          return BZReturnValue.BZ_DATA_ERROR;

        // cftab[c] becomes the count of bytes below c: with one 'a' and two 'b', cftab['a'] is 0
        // and cftab['b'] is 1.
        s.cftab[ 0 ] = 0;
        for( i = 1; i <= 256; i++ ) s.cftab[ i ] = s.unzftab[ i - 1 ];
        for( i = 1; i <= 256; i++ ) s.cftab[ i ] += s.cftab[ i - 1 ];

        s.state_out_len = 0;
        s.state_out_ch = 0;
        CRCTable.BZ_INITIALISE_CRC( ref s.calculatedBlockCRC );
        s.state = BZDecompressionState.BZ_X_OUTPUT;
        if( s.verbosity >= 2 ) BZLibCommon.VPrintf( "rt+rld" );

        if( s.smallDecompress )
        {
          // In small mode, a copy of cftab is used up while building the links.
          for( i = 0; i <= 256; i++ ) s.cftabCopy[ i ] = s.cftab[ i ];

          // The T vector, then T^(-1) by pointer reversal on T.
          for( i = 0; i < nblock; i++ )
          {
            byte uc = ( byte )s.ll16[ i ];
            SET_LL( ref s, i, s.cftabCopy[ uc ] );
            s.cftabCopy[ uc ]++;
          }

          // Reverses the chain of links in place, starting from origPtr, so output can follow it
          // forward from origPtr.
          i = s.origPtr;
          j = ( Int32 )GET_LL( ref s, ( UInt32 )i );
          do
          {
            Int32 tmp = ( Int32 )GET_LL( ref s, ( UInt32 )j );
            SET_LL( ref s, j, i );
            i = j;
            j = tmp;
          }
          while( i != s.origPtr );

          s.tPos = ( UInt32 )s.origPtr;
          s.nblock_used = 0;
          BZ_GET_SMALL( ref s, ref s.k0 );
        }
        else
        {
          // In fast mode the byte stays in the low 8 bits of tt, and each entry's link goes in the
          // upper 24.
          for( i = 0; i < nblock; i++ )
          {
            byte uc = ( byte )( s.tt[ i ] & 0xFF );
            s.tt[ s.cftab[ uc ] ] |= ( UInt32 )( i << 8 );
            s.cftab[ uc ]++;
          }

          // The walk starts at the link stored for origPtr.
          s.tPos = s.tt[ s.origPtr ] >> 8;
          s.nblock_used = 0;
          BZ_GET_FAST( ref s, ref s.k0 );
        }
        // k0 holds the first output byte, counted here.
        s.nblock_used++;

        // Randomised blocks XOR each byte with a mask sequence, started here for k0.
        if( s.blockRandomised != 0 )
        {
          RandTable.BZ_RAND_INIT_MASK( ref s );
          RandTable.BZ_RAND_UPD_MASK( ref s );
          s.k0 ^= RandTable.BZ_RAND_MASK( ref s );
        }

        return BZReturnValue.BZ_OK;
      }
    }
  }
}
