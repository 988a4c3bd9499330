#region Namespaces
using System;
using System.Runtime.InteropServices;
using Xceed.Compression.CompressionEngine.Managed;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for compressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    internal class InternalState
    {
    }

    /// <summary>
    /// Per-stream compressor state, held in strm.state. strm points back, and every entry point
    /// checks that link.
    /// </summary>
    internal class EState : InternalState
    {
      // pointer back to the struct bz_stream
      internal bz_stream strm;

      // mode this stream is in, and whether inputting 
      // or outputting data
      internal BZCompressionMode mode;
      internal BZCompressionState state;

      // remaining input bytes expected
      internal UInt32 avail_in_expect;

      // BZIP2 huffman table
      internal HuffmanTable huffmanTable;

      /// <summary>
      /// arr1 holds the sort output and backs mtfv. arr2 holds the block bytes and then the
      /// compressed bits.
      /// </summary>
      internal UInt32[] arr1;
      internal UInt32[] arr2;
      internal UInt32[] ftab;
      internal Int32 origPtr;
      internal DataStreamUInt32 block;
      internal DataStreamUInt32 mtfv;
      internal DataStreamUInt32 zbits;
      internal Int32 zbits_index;

      // initial work factor
      internal Int32 workFactor;

      // for doing the run-length-encoding
      internal UInt32 state_in_ch;
      /// <summary>
      /// state_in_ch is 256 when no run is pending. state_in_len is 1 to 255 while a run is
      /// pending.
      /// </summary>
      internal Int32 state_in_len;
      internal Int32 nblock;
      internal Int32 nblockMAX;
      /// <summary>
      /// numZ counts compressed bytes in zbits. state_out_pos counts those already copied to the
      /// caller.
      /// </summary>
      internal Int32 numZ;
      internal Int32 state_out_pos;

      // map of bytes used in block
      internal Int32 nInUse;
      internal bool[] inUse = new bool[ 256 ];
      /// <summary>
      /// Maps each used byte value to its index among the used values, in ascending order.
      /// </summary>
      internal byte[] unseqToSeq = new byte[ 256 ];

      // bit stream
      internal UInt32 bsBuff;
      /// <summary>
      /// Count of valid bits held at the top of bsBuff.
      /// </summary>
      internal Int32 bsLive;

      // CRC of the uncompressed data
      internal UInt32 blockCRC;
      internal UInt32 combinedCRC;

      // verbosity and block #
      internal Int32 verbosity;
      internal Int32 blockNo;

      // size of the compressed block data (100k.)
      internal Int32 blockSize100k;

      internal Int32 nMTF;

      /// <summary>
      /// 258 is 256 byte values plus RUNA/RUNB, which bounds nInUse+2.
      /// </summary>
      internal Int32[] mtfFreq = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
      internal byte[] selector = new byte[ BZConstants.BZ_MAX_SELECTORS ];
      internal byte[] selectorMtf = new byte[ BZConstants.BZ_MAX_SELECTORS ];
      internal byte[][] len;
      internal Int32[][] code;
      internal Int32[][] rfreq;
      internal UInt32[][] len_pack;

      /// <summary>
      /// When nonzero, the three signature bytes are left out. The decompressor must use the same
      /// setting, and it then skips the CRC checks.
      /// </summary>
      internal char bSmallSig;

      internal EState()
      {
        len = new byte[ BZConstants.BZ_N_GROUPS ][];
        code = new Int32[ BZConstants.BZ_N_GROUPS ][];
        rfreq = new Int32[ BZConstants.BZ_N_GROUPS ][];
        for( Int32 i = 0; i < BZConstants.BZ_N_GROUPS; i++ )
        {
          len[ i ] = new byte[ BZConstants.BZ_MAX_ALPHA_SIZE ];
          code[ i ] = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
          rfreq[ i ] = new Int32[ BZConstants.BZ_MAX_ALPHA_SIZE ];
        }
        len_pack = new UInt32[ BZConstants.BZ_MAX_ALPHA_SIZE ][];
        for( Int32 i = 0; i < BZConstants.BZ_MAX_ALPHA_SIZE; i++ )
        {
          len_pack[ i ] = new UInt32[ 4 ];
        }
        huffmanTable = new HuffmanTable();
      }
    }

    // Actions requested from the compressor
    internal enum BZActions
    {
      BZ_RUN = 0,
      BZ_FLUSH = 1,
      BZ_FINISH = 2
    }

    // Record the compression state here.
    internal enum BZCompressionMode
    {
      BZ_M_IDLE = 1,
      BZ_M_RUNNING = 2,
      BZ_M_FLUSHING = 3,
      BZ_M_FINISHING = 4
    }

    // Successful run of BZM-M_RUNNING
    // Successful run of BZM-M_FLUSHING or BZM_FINISHING
    // End-of-stream was reached
    // Usage error 
    // Parameter error 
    // Out of memory
    // Compression's structures are corrupt 
    // Decompression's structures are corrupt
    // Bad magic number here because didn't find bzip2 file 
    // I/O error 
    // Unexpected end of file 
    // Returned output buffer is too small 
    // bzip2 library wat not configured correctly 
    internal enum BZReturnValue
    {
      BZ_OK = 0,
      BZ_RUN_OK = 1,
      BZ_FLUSH_OK = 2,
      BZ_FINISH_OK = 3,
      BZ_STREAM_END = 4,
      BZ_SEQUENCE_ERROR = ( -1 ),
      BZ_PARAM_ERROR = ( -2 ),
      BZ_MEM_ERROR = ( -3 ),
      BZ_DATA_ERROR = ( -4 ),
      BZ_DATA_ERROR_MAGIC = ( -5 ),
      BZ_IO_ERROR = ( -6 ),
      BZ_UNEXPECTED_EOF = ( -7 ),
      BZ_OUTBUFF_FULL = ( -8 ),
      BZ_CONFIG_ERROR = ( -9 )
    }

    // Block compression state
    internal enum BZCompressionState
    {
      BZ_S_OUTPUT = 1,
      BZ_S_INPUT = 2
    }

    // Parameters
    internal static class BZConstants
    {
      public const Int32 BZ_MAX_ALPHA_SIZE = 258;
      public const Int32 BZ_MAX_CODE_LEN = 23;

      public const Int32 BZ_RUNA = 0;
      public const Int32 BZ_RUNB = 1;

      public const Int32 BZ_N_GROUPS = 6;
      public const Int32 BZ_G_SIZE = 50;
      public const Int32 BZ_N_ITERS = 4;

      /// <summary>
      /// 2 + 900000/50 = 18002 selectors, enough for the largest block.
      /// </summary>
      public const Int32 BZ_MAX_SELECTORS = ( 2 + ( 900000 / BZ_G_SIZE ) );

      public const Int32 BZ_N_RADIX = 2;
      public const Int32 BZ_N_QSORT = 12;
      public const Int32 BZ_N_SHELL = 18;
      /// <summary>
      /// 2 + 12 + 18 + 2 = 34 spare entries after the block in arr2.
      /// </summary>
      public const Int32 BZ_N_OVERSHOOT = ( BZ_N_RADIX + BZ_N_QSORT + BZ_N_SHELL + 2 );

      public const UInt32 MTFA_SIZE = 4096;
      public const UInt32 MTFL_SIZE = 16;
    }
  }
}
