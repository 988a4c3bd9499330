/*
 * Declares the stream record shared with callers and the decompressor's state. bz_stream carries
 * the input and output arrays, each with a current index, the bytes still available and a running
 * total, plus the state object of the compressor or decompressor using it. The entry points reject
 * a stream whose state does not point back to that stream. DState keeps what is needed to resume
 * decoding across calls: the parsing state, bit buffer, CRCs, Huffman and move-to-front tables,
 * the tt or ll16/ll4 arrays and the run-length output position.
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
    internal class bz_stream
    {
      /// <summary>
      /// next_in is read from next_in_index onward; avail_in counts the bytes left and drops by one
      /// for each byte taken.
      /// </summary>
      internal byte[] next_in;
      internal UInt32 next_in_index;
      internal UInt32 avail_in;
      internal UInt64 total_in;

      /// <summary>
      /// next_out is written at next_out_index; avail_out is the space still free, so the bytes
      /// produced equal how far it has dropped.
      /// </summary>
      internal byte[] next_out;
      internal UInt32 next_out_index;
      internal UInt32 avail_out;
      internal UInt64 total_out;

      /// <summary>
      /// Holds an EState or DState; the entry points cast it with as and return PARAM_ERROR on a
      /// mismatch.
      /// </summary>
      internal InternalState state;
    }

    internal class DState : InternalState
    {
      // pointer back to the struct bz_stream
      internal bz_stream strm;

      // state indicator for this stream
      internal BZDecompressionState state;

      // for doing the final run-length decoding 
      internal byte state_out_ch;
      /// <summary>
      /// Copies of state_out_ch still to be written; 0 means no run is pending.
      /// </summary>
      internal Int32 state_out_len;

      /// <summary>
      /// Nonzero selects the randomised output loops.
      /// </summary>
      internal Int32 blockRandomised;

      internal Int32 rNToGo;
      internal Int32 rTPos;

      // the buffer for bit stream reading 
      internal UInt32 bsBuff;
      internal Int32 bsLive;

      internal Int32 blockSize100k;
      internal bool smallDecompress;
      internal Int32 currBlockNo;
      internal Int32 verbosity;

      internal Int32 origPtr;
      internal UInt32 tPos;
      /// <summary>
      /// tPos is the current position in the tt or ll chain, and k0 is the last byte fetched from
      /// it.
      /// </summary>
      internal Int32 k0;

      internal Int32[] unzftab = new Int32[ 256 ];
      /// <summary>
      /// 257 entries so that BZ2_indexIntoF can search between indexes 0 and 256.
      /// </summary>
      internal Int32[] cftab = new Int32[ 257 ];
      internal Int32[] cftabCopy = new Int32[ 257 ];

      /// <summary>
      /// Counts the positions fetched in the current block; the block's output is complete when it
      /// reaches save_nblock + 1.
      /// </summary>
      internal Int32 nblock_used;

      /// <summary>
      /// tt is used when smallDecompress is false, and ll16 with ll4 when it is true; ll4 holds two
      /// 4-bit entries per byte.
      /// </summary>
      internal UInt32[] tt;
      internal UInt16[] ll16;
      internal byte[] ll4;

      internal UInt32 storedBlockCRC;
      internal UInt32 storedCombinedCRC;
      /// <summary>
      /// Compared with the stored values only when bSmallSig is zero.
      /// </summary>
      internal UInt32 calculatedBlockCRC;
      internal UInt32 calculatedCombinedCRC;

      // map of bytes user in block
      internal Int32 nInUse;
      internal bool[] inUse = new bool[ 256 ];
      internal bool[] inUse16 = new bool[ 16 ];
      internal byte[] seqToUnseq = new byte[ 256 ];

      // for decoding the MTF values 
      internal byte[] mtfa = new byte[ ( BZConstants.MTFA_SIZE ) ];
      internal Int32[] mtfbase = new Int32[ ( BZConstants.MTFL_SIZE ) ];
      internal byte[] selector = new byte[ ( BZConstants.BZ_MAX_SELECTORS ) ];
      internal byte[] selectorMtf = new byte[ ( BZConstants.BZ_MAX_SELECTORS ) ];
      internal byte[][] len;
      internal Int32[][] limit;
      internal Int32[][] m_base;
      internal Int32[][] perm;
      internal Int32[] minLens = new Int32[ ( BZConstants.BZ_N_GROUPS ) ];

      // save area for scalars in the decompression code
      internal Int32 save_i;
      internal Int32 save_j;
      internal Int32 save_t;
      internal Int32 save_alphaSize;
      internal Int32 save_nGroups;
      internal Int32 save_nSelectors;
      internal Int32 save_EOB;
      internal Int32 save_groupNo;
      internal Int32 save_groupPos;
      internal Int32 save_nextSym;
      internal Int32 save_nblockMAX;
      internal Int32 save_nblock;
      internal Int32 save_es;
      internal Int32 save_N;
      internal Int32 save_curr;
      internal Int32 save_zt;
      internal Int32 save_zn;
      internal Int32 save_zvec;
      internal Int32 save_zj;
      internal Int32 save_gSel;
      internal Int32 save_gMinlen;
      internal Int32[] save_gLimit;
      internal Int32[] save_gBase;
      internal Int32[] save_gPerm;

      internal char bSmallSig;

      internal DState()
        : base()
      {
        // One table of BZ_MAX_ALPHA_SIZE entries per Huffman group, for all BZ_N_GROUPS groups.
        limit = new Int32[ BZConstants.BZ_N_GROUPS ][];
        m_base = new Int32[ BZConstants.BZ_N_GROUPS ][];
        perm = new Int32[ BZConstants.BZ_N_GROUPS ][];
        len = new byte[ BZConstants.BZ_N_GROUPS ][];

        for( Int32 i = 0; i < BZConstants.BZ_N_GROUPS; i++ )
        {
          limit[ i ] = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
          m_base[ i ] = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
          perm[ i ] = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
          len[ i ] = new byte[ BZConstants.BZ_MAX_ALPHA_SIZE ];
        }
      }
    }

    // Stream states for decompression 
    internal enum BZDecompressionState
    {
      None = 0,
      /// <summary>
      /// IDLE and OUTPUT are handled in BZ2_bzDecompress itself; values from BZ_X_MAGIC_1 on are
      /// passed to Decompress.BZ2_decompress.
      /// </summary>
      BZ_X_IDLE = 1,
      BZ_X_OUTPUT = 2,
      BZ_X_MAGIC_1 = 10,
      BZ_X_MAGIC_2 = 11,
      BZ_X_MAGIC_3 = 12,
      BZ_X_MAGIC_4 = 13,
      BZ_X_BLKHDR_1 = 14,
      BZ_X_BLKHDR_2 = 15,
      BZ_X_BLKHDR_3 = 16,
      BZ_X_BLKHDR_4 = 17,
      BZ_X_BLKHDR_5 = 18,
      BZ_X_BLKHDR_6 = 19,
      BZ_X_BCRC_1 = 20,
      BZ_X_BCRC_2 = 21,
      BZ_X_BCRC_3 = 22,
      BZ_X_BCRC_4 = 23,
      BZ_X_RANDBIT = 24,
      BZ_X_ORIGPTR_1 = 25,
      BZ_X_ORIGPTR_2 = 26,
      BZ_X_ORIGPTR_3 = 27,
      BZ_X_MAPPING_1 = 28,
      BZ_X_MAPPING_2 = 29,
      BZ_X_SELECTOR_1 = 30,
      BZ_X_SELECTOR_2 = 31,
      BZ_X_SELECTOR_3 = 32,
      BZ_X_CODING_1 = 33,
      BZ_X_CODING_2 = 34,
      BZ_X_CODING_3 = 35,
      BZ_X_MTF_1 = 36,
      BZ_X_MTF_2 = 37,
      BZ_X_MTF_3 = 38,
      BZ_X_MTF_4 = 39,
      BZ_X_MTF_5 = 40,
      BZ_X_MTF_6 = 41,
      BZ_X_ENDHDR_2 = 42,
      BZ_X_ENDHDR_3 = 43,
      BZ_X_ENDHDR_4 = 44,
      BZ_X_ENDHDR_5 = 45,
      BZ_X_ENDHDR_6 = 46,
      BZ_X_CCRC_1 = 47,
      BZ_X_CCRC_2 = 48,
      BZ_X_CCRC_3 = 49,
      BZ_X_CCRC_4 = 50,
    }
  }
}
