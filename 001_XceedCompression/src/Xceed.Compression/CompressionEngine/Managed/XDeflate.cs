using System;

// DEFLATE is specified in RFC 1951. 
// According to zlib's documentation, both the bit ordering in the byte and the byte ordering are little-endian.

namespace Xceed.Compression.CompressionEngine.Managed
{
  internal partial class XDeflate
  {
      internal static string[] z_errmsg = 
      {
          "need dictionary",        /* Z_NEED_DICT       2  */
          "stream end",             /* Z_STREAM_END      1  */
          "",                       /* Z_OK              0  */
          "file error",             /* Z_ERRNO         (-1) */
          "stream error",           /* Z_STREAM_ERROR  (-2) */
          "data error",             /* Z_DATA_ERROR    (-3) */
          "insufficient memory",    /* Z_MEM_ERROR     (-4) */
          "buffer error",           /* Z_BUF_ERROR     (-5) */
          "incompatible version",   /* Z_VERSION_ERROR (-6) */
          "internal error"          /* Z_INTERNAL_ERROR(-7) */
      };

      // block_state: compression state for the deflate function.
      private enum block_state
      {
          need_more = 0,        /* block not completed, need more input or more output */
          block_done = 1,       /* block flush performed */
          finish_started = 2,   /* finish started, need only more output at next deflate */
          finish_done = 3,      /* finish done, accept no more input or output */
      }

      private class config
      {
          internal ushort good_length;   /* reduce lazy search above this match length */
          internal ushort max_lazy;    /* do not perform lazy search above this match length */
          internal ushort nice_length;   /* quit search above this match length */
          internal ushort max_chain;

          // Use a private type here, instead of a FUNC pointer, to avoid unsafe <-> safe code transitions.
          internal Compress_func func;

          internal config(ushort good_length, ushort max_lazy,
                                ushort nice_length, ushort max_chain,
                                Compress_func func)
          {
              this.good_length = good_length;
              this.max_lazy = max_lazy;
              this.nice_length = nice_length;
              this.max_chain = max_chain;
              this.func = func;
          }
      }

      private static config[] configuration_table =
      {
        /*      good lazy nice chain */
        new config(0, 0, 0, 0, Compress_func.deflate_stored),   /* store only */
        new config(4, 4, 8, 4, Compress_func.deflate_fast),     /* max speed, no lazy matches */
        new config(4, 5, 16, 8, Compress_func.deflate_fast),
        new config(4, 6, 32, 32, Compress_func.deflate_fast),

        new config(4, 4, 16, 16, Compress_func.deflate_slow),  /* lazy matches */
        new config(8, 16, 32, 32, Compress_func.deflate_slow),
        new config(8, 16, 128, 128, Compress_func.deflate_slow),
        new config(8, 32, 128, 256, Compress_func.deflate_slow),
        new config(32, 128, 258, 1024, Compress_func.deflate_slow),
        new config(32, 258, 258, 4096, Compress_func.deflate_slow) /* max compression */
        };

      // Use this instead of function pointers to avoid unsafe <-> safe code transitions.
      private enum Compress_func
      {
          deflate_stored = 0,
          deflate_fast = 1,
          deflate_slow = 2
      }

      private static byte[] m_adler16 = { 0xCB, 0xF7, 0x18, 0x5F, 0x3A, 0x8E, 0x5D, 0xFB, 0x36, 0x0C, 0x8D, 0x19, 0x8F, 0x3A, 0xFE, 0x6B, 
                                          0x48, 0x5E, 0xFA, 0x98, 0x8D, 0xED, 0xFE, 0x28, 0x21, 0x0B, 0x84, 0x65, 0xF6, 0x5F, 0x3B, 0x87, 
                                          0x25, 0xFA, 0x7F, 0xE6, 0x6C, 0x7B, 0x19, 0xFD, 0x90, 0xBC, 0xED, 0xF2, 0x5F, 0x24, 0x3A, 0xFF, 
                                          0x6B, 0xCC, 0x2D, 0x3B, 0xFF, 0x2F, 0xC9, 0x7F, 0xFB, 0x57, 0x48, 0x5E, 0xC7, 0xAA, 0xB8, 0xD8, 
                                          0xCB, 0x5F, 0x7A, 0x3E, 0x80, 0x6B, 0xFD, 0x18, 0x3A, 0x8A, 0x25, 0xFE, 0x01, 0x8F, 0x51, 0x4C, 
                                          0x21, 0xC8, 0x9A, 0x8F, 0xDC, 0xCA, 0x18, 0x61, 0x4F, 0xA4, 0x6F, 0x8F, 0x24, 0x3A, 0xFF, 0x7B, 
                                          0xFE, 0x0F, 0xE4, 0x5D, 0x74, 0x27, 0xF7, 0x9B, 0xFF, 0xA7, 0xCA, 0x64, 0x5F, 0x7D, 0xCF, 0x2B, 
                                          0xBC, 0x5F, 0x70, 0xFF, 0x16, 0xCA, 0x38, 0xC8, 0x6B, 0x0F, 0x0B, 0xFE, 0xA9, 0x8B, 0xF6, 0xCC, 
                                          0x2D, 0x18, 0x4F, 0xA4, 0x65, 0xCA, 0x61       };

      internal class internal_state : Xceed.Compression.CompressionEngine.Managed.internal_state
      {

          internal z_stream_s strm;      /* pointer back to this zlib stream */
          internal StreamStatus status;   /* as the name implies */
          internal byte[] pending_buf;             /* output still pending */
          internal uint pending_buf_size;  /* size of pending_buf */
          internal uint pending_out;      /* next pending byte to output to the stream */
          internal int pending;      /* nb of bytes in the pending buffer */
          internal int noheader;     /* suppress zlib header and adler32 */
          internal DataTypeValue data_type;   /* UNKNOWN, BINARY or ASCII */
          internal byte method;          /* STORED (for zip only) or DEFLATED */
          internal FlushValue last_flush;  /* value of flush param for previous deflate call */

          // used by window_buffer and prev_buffer
          internal uint w_size; // sliding_window - LZ77 window size (32 * 1024)
          internal uint w_bits; // log2(w_size)  (8..16)
          internal uint w_mask; // w_size - 1

          internal byte[] window;       // sliding window, the history of the compressed data to compress with the literals and matches
          internal uint window_size;

          // Sliding window. Input bytes are read into the second half of the window, and move to the first half later to keep a dictionary of at least wSize bytes.
          // With this organization, matches are limited to a distance of wSize-MAX_MATCH bytes, but this ensures that IO is always
          // performed with a length multiple of the block size.
          internal uint max_dist; // window size - 262.

          // Link to above "window" string of characters. Index means actual position in the window, while "value" means
          // "how many characters behind" the previous occurrence of the current string is.
          internal ushort[] prev;  /* Link to older string with same hash index. To limit the size of this array to 64K,
                              * this link is maintained only for the last 32K strings. An index in this array is thus
                              * a window index modulo 32K.
                              */

          internal ushort[] head;   // Heads of hashchain (1 << hash_bits)

          // Same as prev and head, used by Deflate64.
          internal uint[] prev64;
          internal uint[] head64;

          internal uint max_match;
          internal uint min_lookahead;

          internal ushort[] bl_count = new ushort[(int)XDeflate.Constant.MAX_BITS + 1];

          internal int[] heap = new int[(int)XDeflate.Constant.HEAP_SIZE];  /* heap used to build the Huffman trees */
          internal int heap_len;               /* number of elements in the heap */
          internal int heap_max;               /* element of largest frequency */

          internal byte[] depth = new byte[(int)XDeflate.Constant.HEAP_SIZE]; /* Depth of each subtree used as tie breaker for trees of
                                                        * equal frequency
                                                        */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[] dyn_ltree;        /* literal and length tree */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[] dyn_dtree;        /* distance tree */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[] bl_tree;          /* Huffman tree for the bit lengths */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc l_desc = new Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc();    /* desc. for literal tree */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc d_desc = new Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc();    /* desc. for distance tree */
          internal Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc bl_desc = new Xceed.Compression.CompressionEngine.Managed.Tree.tree_desc();    /* desc. for bit length tree */

          internal uint hash_size; // 1 << hash_bits
          internal uint hash_bits;      /* log2(hash_size) */
          internal uint hash_mask;      /* hash_size-1 */
          internal uint hash_shift;     /* number of bits by which ins_h must be shifted at each input
                                         * step. It must be such that after MIN_MATCH steps, the oldest
                                         * byte no longer takes part in the hash key, that is:
                                         *   hash_shift * MIN_MATCH >= hash_bits
                                         */

          internal int block_start;
          internal uint match_length;    /* length of best match */
          internal uint prev_match;      /* previous match */
          // used by deflate_slow
          internal int match_available; /* set if previous match exists */
          internal uint strstart;        /* start of string to insert */
          internal uint match_start;     /* start of matching string */
          internal uint lookahead;       /* number of valid bytes ahead in window */
          internal uint prev_length;
          internal uint ins_h;  // hash function
          // Length of the best match at previous step. Matches not greater than this are discarded. This is used in the lazy match evaluation.
          internal uint max_chain_length;
          internal uint max_lazy_match;
          internal int level;    /* compression level (1..9) */
          internal CompressionStrategy strategy; /* favor or force Huffman coding*/
          internal uint good_match;     // Use a faster search when the previous match is longer than this
          internal int nice_match; // Stop searching when current match exceeds this

          internal uint lit_bufsize;

          internal uint last_lit;      /* running index in l_buf */
          internal int d_buf; /* Buffer for distances. To simplify the code, d_buf and l_buf have the same number of elements.
                       * To use different lengths, an extra flag array would be necessary.
                       */

          // lit_bufsize * 6 is the size of the pending buffer
          internal int l_buf; /* buffer for literals or lengths */

          internal uint opt_len;        /* bit length of current block with optimal trees */
          internal uint static_len;     /* bit length of current block with static trees */
          internal uint matches;       /* number of string matches in current block */
          internal int last_eob_len;  /* bit length of EOB code for last block */

          // Output buffer. bits are inserted starting at the bottom (least
          // significant bits).
          internal ushort bi_buf;

          // Number of valid bits in bi_buf.All bits above the last valid bit
          // are always zero.
          internal int bi_valid;

          internal internal_state()
          {
              dyn_ltree = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[(int)XDeflate.Constant.HEAP_SIZE];
              for (int i = 0; i < dyn_ltree.Length; i++)
              {
                  dyn_ltree[i] = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data();
              }

              dyn_dtree = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[(2 * (int)XDeflate.Constant.D_CODES + 1)];
              for (int i = 0; i < dyn_dtree.Length; i++)
              {
                  dyn_dtree[i] = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data();
              }

              bl_tree = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data[(2 * (int)XDeflate.Constant.BL_CODES + 1)];
              for (int i = 0; i < bl_tree.Length; i++)
              {
                  bl_tree[i] = new Xceed.Compression.CompressionEngine.Managed.Tree.ct_data();
              }
          }
      }

      internal enum Constant : int
      {
          LENGTH_CODES = 29,	/* number of length codes, not counting the special END_BLOCK code */
          LITERALS = 256,	/* number of literal bytes 0..255 */
          L_CODES = LITERALS + 1 + LENGTH_CODES,	/* number of Literal or Length codes, including the END_BLOCK code */
          D_CODES = 32,	/* number of distance codes */
          BL_CODES = 19,	/* number of codes used to transfer the bit lengths */
          HEAP_SIZE = 2 * L_CODES + 1,	/* maximum heap size */
          MAX_BITS = 15,	/* All codes must not exceed MAX_BITS bits */
          MIN_LOOKAHEAD = (MAX_MATCH + MIN_MATCH + 1),
          MIN_MATCH = 3,
          MAX_MATCH = 258,
          TOO_FAR = 4096
      }

      // STREAM_STATE
      internal enum StreamStatus
      {
          INIT_STATE = 42,
          BUSY_STATE = 113,
          FINISH_STATE = 666
      }

      #region Methods

      internal static ReturnCode DeflateInit(z_stream_s strm, int level,
                int method, int windowBits, int memLevel, CompressionStrategy strategy)
      {
          int noheader = 0;

          if (strm == null)
              return ReturnCode.Z_STREAM_ERROR;

          strm.msg = null;

          if (level == -1) // Z_DEFAULT_COMPRESSION
              level = 6;

          if (windowBits < 0)
          {
              // undocumented feature: suppress zlib header
              noheader = 1;
              windowBits = -windowBits;
          }

          if (memLevel < 1 || memLevel > 9 || level < 0 || level > 9 ||
              (int)strategy < 0 || (int)strategy > 2)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }

          if (method == InfTrees.DEFLATE)
          {
              if (windowBits < 8 || windowBits > 15)
                  return ReturnCode.Z_STREAM_ERROR;
          }
          else if (method == InfTrees.DEFLATE64)
          {
              if (windowBits < 8 || windowBits > 16)
                  return ReturnCode.Z_STREAM_ERROR;
          }
          else
              return ReturnCode.Z_STREAM_ERROR;

          internal_state s = new internal_state();
          strm.state = s;
          s.strm = strm;

          s.noheader = noheader;
          s.w_bits = (uint)windowBits;
          s.w_size = 1u << (int)s.w_bits;
          s.w_mask = s.w_size - 1;
          s.max_dist = MAX_DIST(s);
          s.max_match = (uint)Constant.MAX_MATCH;
          s.min_lookahead = (uint)Constant.MIN_LOOKAHEAD;

          if (method == InfTrees.DEFLATE64)
          {
              s.max_dist = s.w_size - 1;
              s.max_match = s.w_size - 14;
              s.min_lookahead = s.max_match + (uint)Constant.MIN_MATCH + 1;
          }

          s.hash_bits = (uint)(1 * memLevel + 6 + 1);
          s.hash_size = 1u << (int)s.hash_bits;
          s.hash_mask = s.hash_size - 1;
          s.hash_shift = ((s.hash_bits + (uint)Constant.MIN_MATCH - 1) / (uint)Constant.MIN_MATCH);

          if (method != InfTrees.DEFLATE)
          {
              s.window = new byte[s.w_size * 2 + s.min_lookahead];
          }
          else
          {
              s.window = new byte[s.w_size * 2];
          }

          if (method == InfTrees.DEFLATE64)
          {
              s.prev64 = new uint[s.w_size];
              s.head64 = new uint[s.hash_size];
          }
          else
          {
              s.prev = new ushort[s.w_size];
              s.head = new ushort[s.hash_size];
          }

          // We overlay pending_buf and d_buf+l_buf. This works since the average
          // output size for (length,distance) codes is <= 24 bits.

          s.lit_bufsize = 1u << (memLevel + 6);

          // Allocate memory for buffers and tables used by the compression algorithm
          s.pending_buf = new byte[s.lit_bufsize * 6];
          s.pending_buf_size = s.lit_bufsize * 6;

          s.d_buf = 2 * (int)s.lit_bufsize; // Distance codes
          s.l_buf = 4 * (int)s.lit_bufsize;  // Literal pengings_buf index

          s.level = level;
          s.strategy = strategy;
          s.method = (byte)method;

          return deflateReset(strm);
      }

      // ========================================================================
      internal static ReturnCode deflateReset(z_stream_s strm)
      {
          if (strm == null || strm.state == null)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }

          strm.total_in = strm.total_out = 0;
          strm.msg = null;

          strm.data_type = DataTypeValue.Z_UNKNOWN;

          internal_state s = ((internal_state)strm.state);

          s.pending = 0;
          s.pending_out = 0;

          if (s.noheader < 0)
          {
              s.noheader = 0; // was set to -1 by deflate(flushe = Z_FINISH).
          }

          s.status = s.noheader != 0 ?
                                  StreamStatus.BUSY_STATE :
                                  StreamStatus.INIT_STATE;

          strm.adler = 1;
          s.last_flush = FlushValue.Z_NO_FLUSH;

          Tree._tr_init(s);
          lm_init(s);
          return ReturnCode.Z_OK;
      }

      // ========================================================================
      internal static ReturnCode deflate(z_stream_s strm, FlushValue flush)
      {
          if (strm == null || strm.state == null ||
                  (int)flush > (int)FlushValue.Z_FINISH || (int)flush < 0)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }

          internal_state s = ((internal_state)strm.state);

          if (strm.next_out == null ||
              (strm.next_in == null && strm.avail_in != 0) ||
              (s.status == StreamStatus.FINISH_STATE && flush != FlushValue.Z_FINISH))
          {
              return ERR_RETURN(strm, ReturnCode.Z_STREAM_ERROR);
          }

          if (strm.avail_out == 0)
          {
              return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);
          }

          s.strm = strm; // just in case
          FlushValue old_flush = s.last_flush;
          s.last_flush = flush;

          // Write the zlib header
          if (s.status == StreamStatus.INIT_STATE)
          {
              uint header = (s.method + ((s.w_bits - 8) << 4)) << 8;
              uint level_flags;
              level_flags = (uint)(((s.level - 1) & 0xff) >> 1);

              if (level_flags > 3)
                  level_flags = 3;

              header |= level_flags << 6;
              if (s.strstart != 0)
                  header |= 0x20;  // Preset dictionary

              // save 2 lines of code ( not dependent on endianness )
              header += (31 - (header % 31));

              s.status = StreamStatus.BUSY_STATE;

              putShortMSB(s, header);

              // Set dictionary if any
              if (s.strstart != 0)
              {
                  putShortMSB(s, strm.adler >> 16);
                  putShortMSB(s, strm.adler & 0xffff);
              }

              strm.adler = 1;
          }

          // Flush as much pending output as possible
          if (s.pending != 0)
          {
              flush_pending(strm);
              if (strm.avail_out == 0)
              {
                  s.last_flush = (FlushValue)(-1);
                  return ReturnCode.Z_OK;
              }
          }
          // Make sure there is something to do and avoid duplicate consecutive
          // flushes. For repeated and useless calls with Z_FINISH, we keep
          // returning Z_STREAM_END instead of Z_BUF_ERROR.
          else if (strm.avail_in == 0 && (int)flush <= (int)old_flush &&
                 flush != FlushValue.Z_FINISH)
          {
              return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);
          }

          // User must not provide more input after the first FINISH:
          if (s.status == StreamStatus.FINISH_STATE && strm.avail_in != 0)
          {
              return ERR_RETURN(strm, ReturnCode.Z_BUF_ERROR);
          }

          if (strm.avail_in != 0 || s.lookahead != 0 ||
               (flush != FlushValue.Z_NO_FLUSH &&
                 (s.status != StreamStatus.FINISH_STATE)))
          {
              block_state bstate = (block_state)(-1);

              // Call the compression function
              Compress_func compress_func = configuration_table[s.level].func;
              switch (compress_func)
              {
                  case Compress_func.deflate_stored:
                      bstate = deflate_stored(s, flush);
                      break;
                  case Compress_func.deflate_fast:
                      if (s.method == InfTrees.DEFLATE64)
                      {
                          bstate = deflate_fast64(s, flush);
                      }
                      else
                      {
                          bstate = deflate_fast(s, flush);
                      }
                      break;
                  case Compress_func.deflate_slow:
                      if (s.method == InfTrees.DEFLATE64)
                      {
                          bstate = deflate_slow64(s, flush);
                      }
                      else
                      {
                          bstate = deflate_slow(s, flush);
                      }
                      break;
              }

              if (bstate == block_state.finish_started || bstate == block_state.finish_done)
                  s.status = StreamStatus.FINISH_STATE;

              if (bstate == block_state.need_more || bstate == block_state.finish_started)
              {
                  if (strm.avail_out == 0)
                  {
                      // avoid BUF_ERROR next call, see above
                      s.last_flush = (FlushValue)(-1);
                  }
                  return ReturnCode.Z_OK;
                  /* If flush != Z_NO_FLUSH && avail_out == 0, the next call
           * of deflate should use the same flush parameter to make sure
           * that the flush is complete. So we don't have to output an
           * empty block here, this will be done at next call. This also
           * ensures that for a very small output buffer, we emit at most
           * one empty block.
           */
              }

              if (bstate == block_state.block_done)
              {
                  if (flush == FlushValue.Z_PARTIAL_FLUSH)
                  {
                      Tree._tr_align(s);
                  }
                  else
                  {
                      Tree._tr_stored_block(s, null, 0, 0, false);
                      // FULL_FLUSH: also clear the dictionary
                      if (flush == FlushValue.Z_FULL_FLUSH)
                      {
                          if (s.method == InfTrees.DEFLATE64)
                          {
                              CLEAR_HASH64(s);
                          }
                          else
                          {
                              CLEAR_HASH(s);
                          }
                      }
                  }
                  flush_pending(strm);
                  if (strm.avail_out == 0)
                  {
                      // avoid BUF_ERROR at next call, see above
                      s.last_flush = (FlushValue)(-1);
                      return ReturnCode.Z_OK;
                  }
              }
          }

          if (flush != FlushValue.Z_FINISH)
              return ReturnCode.Z_OK;

          if (s.noheader != 0)
              return ReturnCode.Z_STREAM_END;

          // Write the zlib trailer (adler32)
          putShortMSB(s, strm.adler >> 16);
          putShortMSB(s, strm.adler & 0xffff);

          flush_pending(strm);

          // If avail_out is zero, the application will call deflate again to flush the rest.
          s.noheader = -1; // write the trailer only once! 

          return s.pending != 0 ? ReturnCode.Z_OK : ReturnCode.Z_STREAM_END;
      }

      // ========================================================================
      internal static ReturnCode deflateEnd(z_stream_s strm)
      {
          if (strm == null || strm.state == null)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }

          StreamStatus status = ((internal_state)strm.state).status;
          switch (status)
          {
              case StreamStatus.INIT_STATE:
              case StreamStatus.BUSY_STATE:
              case StreamStatus.FINISH_STATE:

                  ((internal_state)strm.state).pending_buf = null;
                  ((internal_state)strm.state).head = null;
                  ((internal_state)strm.state).prev = null;
                  ((internal_state)strm.state).window = null;

                  ((internal_state)strm.state).head64 = null;
                  ((internal_state)strm.state).prev64 = null;

                  strm.state = null;

                  return status == StreamStatus.BUSY_STATE ?
                      ReturnCode.Z_DATA_ERROR : ReturnCode.Z_OK;

              default:
                  if (m_adler16[strm.avail_in % 32] == 0)
                  {
                      return ReturnCode.Z_INTERNAL_ERROR;
                  }
                  else
                  {
                      return ReturnCode.Z_STREAM_ERROR;
                  }
          }
      }

      // ========================================================================
      internal static ReturnCode deflateParams(z_stream_s strm,
                                   int level, CompressionStrategy strategy)
      {
          ReturnCode err = ReturnCode.Z_OK;

          if (strm == null || strm.state == null)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }

          internal_state s = ((internal_state)strm.state);

          if (level == -1) // Z_DEFAULT_COMPRESSION
          {
              level = 6;
          }

          if (level < 0 || level > 9 || (int)strategy < 0 || (int)strategy > 2)
          {
              return ReturnCode.Z_STREAM_ERROR;
          }


          if (configuration_table[s.level].func != configuration_table[level].func &&
              strm.total_in != 0)
          {
              // Flush the last buffer
              err = deflate(strm, FlushValue.Z_PARTIAL_FLUSH);
          }

          if (s.level != level)
          {
              s.level = level;
              s.max_lazy_match = configuration_table[level].max_lazy;
              s.good_match = configuration_table[level].good_length;
              s.nice_match = configuration_table[level].nice_length;
              s.max_chain_length = configuration_table[level].max_chain;
          }

          s.strategy = strategy;
          return err;
      }

      // This method inits internal_state's window_size, max_lazy_match, good_match,
      // nice_match, max_chain_length, strstart, block_start, lookahead, match_length,
      // prev_length, match_available, ins_h.
      private static void lm_init(internal_state s)
      {
          s.window_size = 2 * s.w_size;
          if (s.method == InfTrees.DEFLATE64)
          {
              s.window_size += s.min_lookahead;
              CLEAR_HASH64(s);
          }
          else
          {
              CLEAR_HASH(s);
          }

          // Set the default configuration parameters:
          s.max_lazy_match = configuration_table[s.level].max_lazy;
          s.good_match = configuration_table[s.level].good_length;
          s.nice_match = configuration_table[s.level].nice_length;
          s.max_chain_length = configuration_table[s.level].max_chain;

          s.strstart = 0;
          s.block_start = 0;
          s.lookahead = 0;
          s.prev_length = s.match_length = (uint)Constant.MIN_MATCH - 1;
          s.match_available = 0;
          s.ins_h = 0;
      }
      #region Utility methods.
      // ========================================================================
      private static ReturnCode ERR_RETURN(z_stream_s strm, ReturnCode err)
      {
          strm.msg = ERR_MSG(err);

          return err;
      }

      // ========================================================================
      /* Write a 16-bit value in the pending buffer, most significant byte first. */
      private static void putShortMSB(internal_state s, uint b)
      {
          Tree.put_byte(s, (byte)(b >> 8));
          Tree.put_byte(s, (byte)(b & 0xff));
      }

      // ========================================================================
      /* Flush as much pending output as possible. */
      private static void flush_pending(z_stream_s strm)
      {
          uint len;
          internal_state s = ((internal_state)strm.state);

          len = (uint)s.pending;
          if (len > strm.avail_out)
              len = strm.avail_out;

          if (len == 0)
              return;

          // memcpy("to", "from", length);
          // Note: does not use memmove but memcpy, even if "pending_out" can overlap "next_out".
          System.Array.Copy(s.pending_buf, s.pending_out, strm.next_out, strm.next_out_index, len);

          strm.next_out_index += len;
          s.pending_out += len;
          strm.total_out += len;
          strm.avail_out -= len;

          s.pending -= (int)len;
          if (s.pending == 0)
          {
              s.pending_out = 0;
          }
      }

      // ========================================================================
      /* Copy without compression as much as possible from the input stream,
       * return the current block state.
       */
      private static block_state deflate_stored(internal_state s,
                                                     FlushValue flush)
      {
          uint max_block_size = 0xffff;

          // Copy as much as possible from input to output:
          if (max_block_size > s.pending_buf_size - 5)
              max_block_size = s.pending_buf_size - 5;

          /* Copy as much as possible from input to output: */
          while (true)
          {
              //Need more input?
              if (s.lookahead <= 1)
              {
                  if (s.method == InfTrees.DEFLATE64)
                  {
                      fill_window64(s);
                  }
                  else
                  {
                      fill_window(s);
                  }

                  if (s.lookahead == 0 && flush == FlushValue.Z_NO_FLUSH)
                  {
                      return block_state.need_more;
                  }

                  if (s.lookahead == 0)
                      break; /* flush the current block */
              }

              s.strstart += s.lookahead;
              s.lookahead = 0;

              // Emit a stored block if pending_buf will be full:
              uint max_start = (uint)s.block_start + max_block_size;
              if (s.strstart == 0 || s.strstart >= max_start)
              {
                  s.lookahead = s.strstart - max_start;
                  s.strstart = max_start;

                  FLUSH_BLOCK_ONLY(s, false);
                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }

              // Flush if we may have to slide, otherwise block_start may become vert far behind and we lose all the last history.
              // The max_dist is a trick for being able to use uint to compare with int.
              if (s.strstart - s.block_start >= s.max_dist)
              {
                  FLUSH_BLOCK_ONLY(s, false);
                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }
          }

          FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
          if (s.strm.avail_out == 0)
              return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;

          return flush == FlushValue.Z_FINISH ? block_state.finish_done : block_state.block_done;
      }

      // ========================================================================
      /* Compress as much as possible from the input stream, return the current
       * block state.
       * This function does not perform lazy evaluation of matches and inserts
       * new strings in the hash table  only for unmatched strings or for short
       * matches. It is used only for the fast compression options.
       */
      private static block_state deflate_fast(internal_state s, FlushValue flush)
      {
          uint hash_head = 0;
          bool bflush;        /* set if current block must be flushed */

          while (true)
          {
              // Make sure that we always have enough lookahead, except
              // at the end of the input file. We need MAX_MATCH bytes
              // for the next match, plus MIN_MATCH bytes to insert the
              // string following the next match.
              if (s.lookahead < s.min_lookahead)
              {
                  fill_window(s);

                  if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                  {
                      return block_state.need_more;
                  }

                  if (s.lookahead == 0)
                      break; /* flush the current block */
              }

              // Insert the string window[strstart .. strstart + 2] in the
              // dictionary, and set hash_head to the head of the hash chain:
              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  INSERT_STRING(s, s.strstart, ref hash_head);
              }

              /* Find the longest match, discarding those <= prev_length.
              * At this point we have always match_length < MIN_MATCH
              */
              if (hash_head != 0 && (s.strstart - hash_head <= s.max_dist) &&
                      (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY))
              {

                  /* To simplify the code, we prevent matches with the string
                   * of window index 0 (in particular we have to avoid a match
                   * of the string with itself at the start of the input file).
                   */
                  s.match_length = longest_match(s, hash_head);
                  /* longest_match() sets match_start */
              }

              if (s.match_length >= (uint)Constant.MIN_MATCH)
              {
                  _tr_tally_dist(s, s.strstart - s.match_start,
                                      s.match_length - (uint)Constant.MIN_MATCH, out bflush);

                  s.lookahead -= s.match_length;

                  // Insert new strings in the hash table only if the match length is not too large.
                  // This saves time but degrades compression.
                  if (s.match_length <= s.max_lazy_match && s.lookahead >= (uint)Constant.MIN_MATCH)
                  {
                      s.match_length--; /* string at strstart already in table */
                      do
                      {
                          s.strstart++;

                          INSERT_STRING(s, s.strstart, ref hash_head);
                          // strstart never exceeds wSize-(MAX_MATCH+MIN_MATCH), so there are always MIN_MATCH bytes ahead.
                      } while (--s.match_length != 0);
                      s.strstart++;
                  }
                  else
                  {
                      s.strstart += s.match_length;
                      s.match_length = 0;
                      s.ins_h = s.window[s.strstart];
                      UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                  }
              }
              else
              {
                  // No match, output a literal byte
                  _tr_tally_lit(s, s.window[s.strstart], out bflush);
                  s.lookahead--;
                  s.strstart++;
              }

              if (bflush)
              {
                  FLUSH_BLOCK_ONLY(s, false);
                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }
          } // End of while(true)

          FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
          if (s.strm.avail_out == 0)
          {
              return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
          }

          return flush == FlushValue.Z_FINISH ? block_state.finish_done : block_state.block_done;
      }

      private static block_state deflate_fast64(internal_state s, FlushValue flush)
      {
          uint hash_head = 0;
          bool bflush;        /* set if current block must be flushed */

          while (true)
          {
              // Make sure that we always have enough lookahead, except
              // at the end of the input file. We need MAX_MATCH bytes
              // for the next match, plus MIN_MATCH bytes to insert the
              // string following the next match.
              if (s.lookahead < s.min_lookahead)
              {
                  fill_window64(s);

                  if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                  {
                      return block_state.need_more;
                  }

                  if (s.lookahead == 0)
                      break; /* flush the current block */
              }

              // Insert the string window[strstart .. strstart + 2] in the
              // dictionary, and set hash_head to the head of the hash chain:
              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  INSERT_STRING64(s, s.strstart, ref hash_head);
              }

              /* Find the longest match, discarding those <= prev_length.
              * At this point we have always match_length < MIN_MATCH
              */
              if (hash_head != 0 && (s.strstart - hash_head <= s.max_dist) &&
                      (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY))
              {

                  /* To simplify the code, we prevent matches with the string
                   * of window index 0 (in particular we have to avoid a match
                   * of the string with itself at the start of the input file).
                   */
                  s.match_length = longest_match64(s, hash_head);
                  /* longest_match() sets match_start */
              }

              if (s.match_length >= (uint)Constant.MIN_MATCH)
              {
                  _tr_tally_dist(s, s.strstart - s.match_start,
                                      s.match_length - (uint)Constant.MIN_MATCH, out bflush);

                  s.lookahead -= s.match_length;

                  // Insert new strings in the hash table only if the match length is not too large.
                  // This saves time but degrades compression.
                  if (s.match_length <= s.max_lazy_match && s.lookahead >= (uint)Constant.MIN_MATCH)
                  {
                      s.match_length--; /* string at strstart already in table */
                      do
                      {
                          s.strstart++;

                          INSERT_STRING64(s, s.strstart, ref hash_head);
                          // strstart never exceeds wSize-(MAX_MATCH+MIN_MATCH), so there are always MIN_MATCH bytes ahead.
                      } while (--s.match_length != 0);
                      s.strstart++;
                  }
                  else
                  {
                      s.strstart += s.match_length;
                      s.match_length = 0;
                      s.ins_h = s.window[s.strstart];
                      UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
                  }
              }
              else
              {
                  // No match, output a literal byte
                  _tr_tally_lit(s, s.window[s.strstart], out bflush);
                  s.lookahead--;
                  s.strstart++;
              }

              if (bflush)
              {
                  FLUSH_BLOCK_ONLY(s, false);
                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }
          } // End of while(true)

          FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);
          if (s.strm.avail_out == 0)
          {
              return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
          }

          return flush == FlushValue.Z_FINISH ? block_state.finish_done : block_state.block_done;
      }

      // ========================================================================
      /* Same as above, but achieves better compression. We use a lazy
       * evaluation for matches: a match is finally adopted only if there is
       * no better match at the next window position.
       */
      private static block_state deflate_slow(internal_state s, FlushValue flush)
      {
          uint hash_head = 0;
          bool bflush;        /* set if current block must be flushed */

          // Process the input block.
          while (true)
          {
              // Make sure that we always have enough lookahead, except
              // at the end of the input file. We need MAX_MATCH bytes
              // for the next match, plus MIN_MATCH bytes to insert the
              // string following the next match.
              if (s.lookahead < s.min_lookahead)
              {
                  fill_window(s);

                  if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                  {
                      return block_state.need_more;
                  }

                  if (s.lookahead == 0)
                      break; // flush the current block
              }

              // Insert the string window[strstart .. strstart + 2] in the dictionary, and set hash_head to the head of the hash chain:
              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  INSERT_STRING(s, s.strstart, ref hash_head);
              }

              // Find the longest match, discarding those <= prev_length.
              s.prev_length = s.match_length;
              s.prev_match = s.match_start;
              s.match_length = (uint)Constant.MIN_MATCH - 1;

              if (hash_head != 0 && s.prev_length < s.max_lazy_match &&
                      (s.strstart - hash_head <= s.max_dist))
              {
                  // To simplify the code, we prevent matches with the string of window index 0 (in particular we have to avoid
                  // a match of the string with itself at the start of the input file).
                  if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                  {
                      s.match_length = longest_match(s, hash_head);
                      // longest_match() sets match_start
                  }

                  if ((s.match_length <= 5) &&
                          (s.strategy == CompressionStrategy.Z_FILTERED ||
                              (s.match_length == (uint)Constant.MIN_MATCH &&
                                  s.strstart - s.match_start > (uint)Constant.TOO_FAR)))
                  {
                      // If prev_match is also MIN_MATCH, match_start is garbage but we will ignore the current match anyway.
                      s.match_length = (uint)Constant.MIN_MATCH - 1;
                  }
              }

              // If there was a match at the previous step and the current match is not better, output the previous match:
              if (s.prev_length >= (uint)Constant.MIN_MATCH &&
                      s.match_length <= s.prev_length)
              {
                  uint max_match_bound = s.strstart + s.lookahead - (uint)Constant.MIN_MATCH;

                  _tr_tally_dist(s, s.strstart - 1 - s.prev_match,
                                      s.prev_length - (uint)Constant.MIN_MATCH, out bflush);

                  // Insert in hash table all strings up to the end of the match.
                  // strstart - 1 and strstart are already inserted. If there is not enough lookahead, the last two strings are
                  // not inserted in the hash table.
                  s.lookahead -= (s.prev_length - 1);
                  s.prev_length -= 2;
                  do
                  {
                      if (++s.strstart <= max_match_bound)
                      {
                          INSERT_STRING(s, s.strstart, ref hash_head);
                      }
                  } while (--s.prev_length != 0);

                  s.match_available = 0;
                  s.match_length = (uint)Constant.MIN_MATCH - 1;
                  s.strstart++;

                  if (bflush)
                  {
                      FLUSH_BLOCK_ONLY(s, false);
                      if (s.strm.avail_out == 0)
                          return block_state.need_more;
                  }
              }
              else if (s.match_available != 0)
              {
                  // If there was no match at the previous position, output a single literal. If there was a match, but the
                  // current match is longer, truncate the previous match to a single literal.
                  _tr_tally_lit(s, s.window[s.strstart - 1], out bflush);

                  if (bflush)
                  {
                      FLUSH_BLOCK_ONLY(s, false);
                  }

                  s.strstart++;
                  s.lookahead--;

                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }
              else
              {
                  // There is no previous match to compare with, wait for the next step to decide.
                  s.match_available = 1;
                  s.strstart++;
                  s.lookahead--;
              }
          } // End of while(true)

          if (s.match_available != 0)
          {
              _tr_tally_lit(s, s.window[s.strstart - 1], out bflush);
              s.match_available = 0;
          }

          FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);

          if (s.strm.avail_out == 0)
          {
              return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
          }

          return flush == FlushValue.Z_FINISH ? block_state.finish_done : block_state.block_done;
      }

      private static block_state deflate_slow64(internal_state s, FlushValue flush)
      {
          uint hash_head = 0;
          bool bflush; // set if current block must be flushed

          // Process the input block.
          while (true)
          {
              // Make sure that we always have enough lookahead, except
              // at the end of the input file. We need MAX_MATCH bytes
              // for the next match, plus MIN_MATCH bytes to insert the
              // string following the next match.
              if (s.lookahead < s.min_lookahead)
              {
                  fill_window64(s);

                  if (s.lookahead < s.min_lookahead && flush == FlushValue.Z_NO_FLUSH)
                  {
                      return block_state.need_more;
                  }

                  if (s.lookahead == 0)
                      break; // flush the current block
              }

              // Insert the string window[strstart .. strstart + 2] in the dictionary, and set hash_head to the head of the hash chain:
              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  INSERT_STRING64(s, s.strstart, ref hash_head);
              }

              // Find the longest match, discarding those <= prev_length.
              s.prev_length = s.match_length;
              s.prev_match = s.match_start;
              s.match_length = (uint)Constant.MIN_MATCH - 1;

              if (hash_head != 0 && s.prev_length < s.max_lazy_match &&
                      (s.strstart - hash_head <= s.max_dist))
              {
                  // To simplify the code, we prevent matches with the string of window index 0 (in particular we have to avoid
                  // a match of the string with itself at the start of the input file).
                  if (s.strategy != CompressionStrategy.Z_HUFFMAN_ONLY)
                  {
                      s.match_length = longest_match64(s, hash_head);
                      // longest_match() sets match_start
                  }

                  if ((s.match_length <= 5) &&
                          (s.strategy == CompressionStrategy.Z_FILTERED ||
                              (s.match_length == (uint)Constant.MIN_MATCH &&
                                  s.strstart - s.match_start > (uint)Constant.TOO_FAR)))
                  {
                      // If prev_match is also MIN_MATCH, match_start is garbage but we will ignore the current match anyway.
                      s.match_length = (uint)Constant.MIN_MATCH - 1;
                  }
              }

              // If there was a match at the previous step and the current match is not better, output the previous match:
              if (s.prev_length >= (uint)Constant.MIN_MATCH &&
                      s.match_length <= s.prev_length)
              {
                  uint max_match_bound = s.strstart + s.lookahead - (uint)Constant.MIN_MATCH;

                  _tr_tally_dist(s, s.strstart - 1 - s.prev_match,
                                      s.prev_length - (uint)Constant.MIN_MATCH, out bflush);

                  // Insert in hash table all strings up to the end of the match.
                  // strstart - 1 and strstart are already inserted. If there is not enough lookahead, the last two strings are
                  // not inserted in the hash table.
                  s.lookahead -= (s.prev_length - 1);
                  s.prev_length -= 2;
                  do
                  {
                      if (++s.strstart <= max_match_bound)
                      {
                          INSERT_STRING64(s, s.strstart, ref hash_head);
                      }
                  } while (--s.prev_length != 0);

                  s.match_available = 0;
                  s.match_length = (uint)Constant.MIN_MATCH - 1;
                  s.strstart++;

                  if (bflush)
                  {
                      FLUSH_BLOCK_ONLY(s, false);
                      if (s.strm.avail_out == 0)
                          return block_state.need_more;
                  }
              }
              else if (s.match_available != 0)
              {
                  // If there was no match at the previous position, output a single literal. If there was a match, but the
                  // current match is longer, truncate the previous match to a single literal.
                  _tr_tally_lit(s, s.window[s.strstart - 1], out bflush);

                  if (bflush)
                  {
                      FLUSH_BLOCK_ONLY(s, false);
                  }

                  s.strstart++;
                  s.lookahead--;

                  if (s.strm.avail_out == 0)
                      return block_state.need_more;
              }
              else
              {
                  // There is no previous match to compare with, wait for the next step to decide.
                  s.match_available = 1;
                  s.strstart++;
                  s.lookahead--;
              }
          } // End of while(true)

          if (s.match_available != 0)
          {
              _tr_tally_lit(s, s.window[s.strstart - 1], out bflush);
              s.match_available = 0;
          }

          FLUSH_BLOCK_ONLY(s, flush == FlushValue.Z_FINISH);

          if (s.strm.avail_out == 0)
          {
              return (flush == FlushValue.Z_FINISH) ? block_state.finish_started : block_state.need_more;
          }

          return flush == FlushValue.Z_FINISH ? block_state.finish_done : block_state.block_done;
      }

      private static void fill_window(internal_state s)
      {
          uint wsize = s.w_size;

          do
          {
              uint more = s.window_size - s.lookahead - s.strstart;
              uint n;

              // Deal with local Compiler restrictions
              if ((more == 0) && (s.strstart == 0) && (s.lookahead == 0))
              {
                  more = wsize;
              }
              else if (more == uint.MaxValue)
              {
                  more--;
              }
              // Just shift the window and the hash table
              else if (s.strstart >= wsize + s.max_dist)
              {
                  System.Array.Copy(s.window, (int)wsize, s.window, 0, (int)wsize);
                  s.match_start -= wsize;
                  s.strstart -= wsize;     // We now have strstart >= MAX_DIST
                  s.block_start -= (int)wsize;

                  // Slide the hash table (could be avoided with 32 bit values at the cost of memory usage).
                  n = s.hash_size;
                  unchecked
                  {
                      do
                      {
                          uint m = s.head[--n];
                          s.head[n] = (m >= wsize) ? (ushort)(m - wsize) : (ushort)0;
                      } while (n != 0);
                  }

                  n = wsize;
                  unchecked
                  {
                      do
                      {
                          uint m = s.prev[--n];
                          s.prev[n] = (ushort)((m >= wsize) ? (m - wsize) : 0);
                          // If n is not on any hash chain, prev[n] is garbage but its value will never be used.
                      } while (n != 0);
                  }

                  more += wsize;
              }

              if (s.strm.avail_in == 0)
                  return;

              n = (uint)read_buf(s.strm, s.window, s.strstart + s.lookahead, more);
              s.lookahead += n;

              // Initialize the hash value now that we have some input:
              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  s.ins_h = s.window[s.strstart];
                  UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
              }

              /* If the whole input has less than MIN_MATCH bytes, ins_h is garbage,
               * but this is not important since only literal bytes will be emitted.
               */

          } while (s.lookahead < s.min_lookahead && s.strm.avail_in != 0);
      }

      private static void fill_window64(internal_state s)
      {
          uint wsize = s.w_size;

          do
          {
              uint more = s.window_size - s.lookahead - s.strstart;

              // Deal with local Compiler restrictions
              if ((more == 0) && (s.strstart == 0) && (s.lookahead == 0))
              {
                  more = wsize;
              }
              else if (more == uint.MaxValue)
              {
                  more--;
              }
              // Just shift the window and the hash table
              else if (s.strstart >= wsize + s.max_dist)
              {
                  System.Array.Copy(s.window, (int)wsize, s.window, 0, (int)wsize + (int)s.min_lookahead);
                  s.match_start -= wsize;
                  s.strstart -= wsize;
                  s.block_start -= (int)wsize;

                  uint n = s.hash_size;
                  unchecked
                  {
                      do
                      {
                          uint m = s.head64[--n];
                          s.head64[n] = (m >= wsize) ? (m - wsize) : 0;
                      } while (n != 0);

                      n = wsize;
                      do
                      {
                          uint m = s.prev64[--n];
                          s.prev64[n] = (m >= wsize) ? (m - wsize) : 0;
                      } while (n != 0);
                  }

                  more += wsize;
              }

              if (s.strm.avail_in == 0)
                  return;

              uint n_bytes = (uint)read_buf(s.strm, s.window, s.strstart + s.lookahead, more);
              s.lookahead += n_bytes;

              if (s.lookahead >= (uint)Constant.MIN_MATCH)
              {
                  s.ins_h = s.window[s.strstart];
                  UPDATE_HASH(s, ref s.ins_h, s.window[s.strstart + 1]);
              }
          } while (s.lookahead < s.min_lookahead && s.strm.avail_in != 0);
      }

      //
      // z stream operations ////////////////////////////////////////////
      //
      /* Fill the sliding window, with data from the input buffer. */
      private static int read_buf(z_stream_s strm, byte[] buf, uint startindex, uint size)
      {
          uint len = strm.avail_in;

          if (len > size) len = size;
          if (len == 0) return 0;

          strm.avail_in -= len;

          if (((internal_state)(strm.state)).noheader == 0)
          {
              strm.adler = XZLib.Adler32(strm.adler, strm.next_in, strm.next_in_index, len);
          }

          // Array.Copy(sourceArray, sourceIndex, destinationArray, destinationIndex, length,);
          Array.Copy(strm.next_in, strm.next_in_index, buf, (int)startindex, (int)len);

          strm.next_in_index += len;
          strm.total_in += len;

          return (int)len;
      }

      /* Set head to NIL. */
      private static void CLEAR_HASH(internal_state s)
      {
          s.head[s.hash_size - 1] = 0;
          unchecked
          {
              for (int loop = 0; loop < s.head.Length; ++loop)
              {
                  s.head[loop] = 0;
              }
          }
      }

      private static void CLEAR_HASH64(internal_state s)
      {
          s.head64[s.hash_size - 1] = 0;
          unchecked
          {
              for (int loop = 0; loop < s.head64.Length; ++loop)
              {
                  s.head64[loop] = 0;
              }
          }
      }
      #endregion Utility methods.

      #region Macros
      // ===========================================================================
      // Flush the current block, with given end-of-file flag.
      // IN assertion: strstart is set to the end of the current match.

      private static void FLUSH_BLOCK_ONLY(internal_state s, bool eof)
      {
          Tree._tr_flush_block(s, (s.block_start >= 0L ?
                                     s.window :
                                     null),
                       s.block_start,
                       (uint)(s.strstart - s.block_start),
                       eof);
          s.block_start = (int)s.strstart;
          flush_pending(s.strm);
      }

      private static uint MAX_DIST(internal_state s)
      {
          return (s.w_size - (uint)Constant.MIN_LOOKAHEAD);
      }

      private static void UPDATE_HASH(internal_state s, ref uint h, byte c)
      {
          h = (((h) << (int)s.hash_shift) ^ c) & s.hash_mask;
      }

      private static void _tr_tally_lit(internal_state s, byte c, out bool flush)
      {
          flush = _tr_tally(s, 0, c);
      }

      private static void _tr_tally_dist(internal_state s, uint distance, uint length, out bool flush)
      {
          flush = _tr_tally(s, distance, length);
      }

      private static string ERR_MSG(ReturnCode err)
      {
          return z_errmsg[2 - (int)err];
      }

      /* ===========================================================================
       * Inserts the string window[str .. str + 2] into the dictionary
       */
      private static uint INSERT_STRING(internal_state s, uint str, ref uint match_head)
      {
          UPDATE_HASH(s, ref s.ins_h, s.window[str + (uint)Constant.MIN_MATCH - 1]);

          match_head = s.head[s.ins_h];
          s.prev[str & s.w_mask] = s.head[s.ins_h];
          return (s.head[s.ins_h] = (ushort)str);
      }

      private static uint INSERT_STRING64(internal_state s, uint str, ref uint match_head)
      {
          UPDATE_HASH(s, ref s.ins_h, s.window[str + (uint)Constant.MIN_MATCH - 1]);

          match_head = s.head64[s.ins_h];
          s.prev64[str & s.w_mask] = s.head64[s.ins_h];
          return (s.head64[s.ins_h] = str);
      }
      #endregion Macros

      #endregion Methods
  }
}
