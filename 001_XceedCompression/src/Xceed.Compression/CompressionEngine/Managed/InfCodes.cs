namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Decodes the literal/length and distance codes of one block into the circular window, through a
  /// fast loop when there is enough room and otherwise through a resumable state machine.
  /// </summary>
  internal class InfCodes
  {
    /// <summary>
    /// Kept in s.codes between calls to inflate_codes, so decoding can stop in the middle of a code
    /// when input or window space runs out and continue later from the same mode.
    /// </summary>
    internal class inflate_codes_state
    {
      //  waiting for "i:"=input, "o:"=output, "x:"=nothing
      internal InfCodes.inflate_codes_mode mode;  
      internal uint len;

      internal InfTrees.inflate_huft[] tree;  // pointer into tree
      internal uint tree_ndx;                 // source index to read from

      internal uint need;		// bits needed
      
      internal uint lit;         // if LIT, literal    

      internal uint _get;        // bits to get for extra
      internal uint dist;        // distance back to copy from 

      internal byte lbits;           // ltree bits decoded per branch
      internal byte dbits;           // dtree bits decoder per branch 
      internal InfTrees.inflate_huft[] ltree;        // literal/length/eob tree
      internal uint ltree_ndx;       // literal/length/eob start index
      internal InfTrees.inflate_huft[] dtree;        // distance tree
      internal uint dtree_ndx;       // distance tree
    }

    internal enum inflate_codes_mode
    { 
      // waiting for input
      START = 0,  //x: set up for LEN
      LEN   = 1,  //i: get length/literal/eob next
      LENEXT = 2, //i: getting length extra bits
      DIST  = 3,  //i: get distance next
      DISTEXT = 4,//i: getting distance extra bits
      COPY  = 5,  //o: copying bytes in window, waiting for space
      LIT   = 6,  //o: got literal, waiting for output space
      WASH  = 7,  //o: got eob, possibly still output waiting
      END   = 8,  //x: got eob and all data flushed
      BADCODE = 9	//x: got error
    } 

    //  -- Huffman code decoding

    // Called with number of bytes left to write in window at least the
    // maximum string length and number of input bytes available
    // at least ten.  The ten bytes are six bytes for the longest length/
    // distance pair plus four bytes for overloading the bit buffer.
    private static ReturnCode inflate_fast(
      uint bl, uint bd,
      InfTrees.inflate_huft[] tl, uint tl_ndx,
      InfTrees.inflate_huft[] td, uint td_ndx,
      InfBlock.inflate_blocks_state s, z_stream_s z)
    {
      uint tp_ndx;	// current tree pointer
      InfTrees.inflate_huft[] tp;		// current tree

      uint e;			// extra bits or operation
      uint b = 0;			// bit buffer
      uint k = 0;			// bits in bit buffer
      uint p = 0;			// input data pointer
      uint n = 0;			// bytes available there
      uint q = 0;			// output window write pointer
      uint m = 0;			// bytes to end of window or read ptr
      uint ml;		// mask for literal/length tree
      uint md;		// mask for distance tree
      uint c = 0;			// bytes to copy
      uint d;			// distance back to copy from
      int r;			// copy source pointer

      uint max_lookahead;

      //  load input, output, bit values
      InfBlock.LOAD(ref p, ref n, ref b, ref k, ref q, ref m, z, s);

      //  initialize masks
      ml = InfBlock.inflate_mask[bl];
      md = InfBlock.inflate_mask[bd];

      // The fast loop only runs while at least this much window space is left, so one
      // length/distance pair never needs a space check per byte. For DEFLATE64, symbol 285 has
      // base 3 and 16 extra bits, so a length can reach 3 + 65535 = 65538.
      max_lookahead = (uint)XDeflate.Constant.MAX_MATCH;
      if (((XInflate.internal_state)z.state).compMethod == InfTrees.DEFLATE64)
        max_lookahead = 65538;

      // do until not enough input or output space for fast loop
      do 
      {			// assume called with (max_lookahead) output and 10 input
        // get literal/length code
        InfBlock.GRABBITS(15, ref k, ref b, ref n, ref p, z);  // max bits for literal/length code
        // GRABBITS(15) keeps at least the longest code length in the buffer, so root and sub-table
        // lookups need no refill in between. The low bl bits index the root table.
        tp_ndx = tl_ndx + (b & ml);
        tp = tl;
        e = tp[tp_ndx].exop;

        // exop 0 is a literal whose byte is in _base.
        if (e == 0)
        {		// literal
          InfBlock.DUMPBITS(tp[tp_ndx].bits, ref b, ref k);
          s.window[q++] = (byte)tp[tp_ndx]._base;
          m--;
          continue;
        }

        // Follows sub-table links until the entry is a literal, a length, end-of-block or invalid.
        do 
        {
          InfBlock.DUMPBITS(tp[tp_ndx].bits, ref b, ref k);

          if ((e & 32) != 0)
          {// length
            e &= 31;
            InfBlock.GRABBITS(e, ref k, ref b, ref n, ref p, z);
            // Length is base plus the extra bits. For example, base 11 with 1 extra bit gives 11
            // or 12.
            c = tp[tp_ndx]._base + (b & InfBlock.inflate_mask[e]);
            InfBlock.DUMPBITS(e, ref b, ref k);

            // Refill before the distance code, because the length's extra bits may have drained
            // the buffer.
            InfBlock.GRABBITS(15, ref k, ref b, ref n, ref p, z);	// max bits for distance code
            tp_ndx = td_ndx + (b & md);
            tp = td;
            e = tp[tp_ndx].exop;

            do 
            {
              InfBlock.DUMPBITS(tp[tp_ndx].bits, ref b, ref k);

              if ((e & 32) != 0)
              {
                e &= 31;
                InfBlock.GRABBITS(e, ref k, ref b, ref n, ref p, z);
                d = tp[tp_ndx]._base + (b & InfBlock.inflate_mask[e]);
                InfBlock.DUMPBITS(e, ref b, ref k);

                // Window space is charged for the whole copy before any of it is written.
                m -= c;
                // A negative source means the distance reaches back past the window start into
                // bytes stored at its end.
                r = (int)(q - d);

                if (r < 0) //copy across end of window
                {
                  do
                  {
                    // For example, q = 10, d = 30 and s.end = 32768 give r = 32748.
                    r += (int)s.end;
                  } while (r < 0);
                  // e is reused as the count of source bytes left before s.end.
                  e = (uint)(s.end - r);
                  // The source hits s.end before c bytes are copied, so copy e bytes, then
                  // continue from index 0.
                  if (c > e)     // wrapped copy
                  {
                    c -= e;
                    do 
                    {
                      s.window[q++] = s.window[r++];
                    } while (--e != 0);
                    r = 0;
                    do
                    {
                      s.window[q++] = s.window[r++];
                    } while (--c != 0);
                  }
                  else           // normal copy
                  {
                    // Lengths are at least 3, the smallest cplens base, so c is still positive
                    // when the do-while starts. Copying byte by byte lets a distance smaller than
                    // the length repeat recent output; with d = 1, one byte repeats c times.
                    s.window[q++] = s.window[r++];
                    c--;
                    s.window[q++] = s.window[r++];
                    c--;
                    do
                    {
                      s.window[q++] = s.window[r++];
                    } while (--c != 0);
                  }
                }
                else // normal copy
                {
                  s.window[q++] = s.window[r++];
                  c--;
                  s.window[q++] = s.window[r++];
                  c--;
                  do
                  {
                    s.window[q++] = s.window[r++];
                  } while (--c != 0);
                }
                // Leaves the distance loop; the break after it returns to the outer loop for the
                // next code.
                break;
              }
              else if ((e & 224) == 0)
              {
                // A link's _base is the offset of its sub-table from the link entry itself, as
                // huft_build stores it. The link's bits were already dumped, so the low bits of b
                // index the sub-table.
                tp_ndx += tp[tp_ndx]._base;
                tp_ndx += (b & InfBlock.inflate_mask[e]);
                e = tp[tp_ndx].exop;
              }
              else
              {
                z.msg = "invalid distance code";

                // Every exit writes the locals back with UPDATE, so the caller sees the input
                // consumed and the output written so far.
                InfBlock.UNGRAB(ref c, ref n, ref k, ref p, z); 

                // update input pointers

                InfBlock.UPDATE(s, z, b, k, n, p, q);

                return ReturnCode.Z_DATA_ERROR;
              }
            } while (true);
            break;
          }

          // None of bits 32, 64 or 128 is set, so e is the bit width of a sub-table.
          if ((e & 224) == 0)
          {
            tp_ndx += tp[tp_ndx]._base;
            tp_ndx += (b & InfBlock.inflate_mask[e]);
            e = tp[tp_ndx].exop;
            // A literal found in a sub-table ends this code, and the outer loop checks its limits
            // again.
            if (e == 0)
            {        // literal 
              InfBlock.DUMPBITS(tp[tp_ndx].bits, ref b, ref k);
              s.window[q++] = (byte)tp[tp_ndx]._base;
              m--;
              break;
            }
          }
          else if ((e & 64) != 0)
          {// end of block
            InfBlock.UNGRAB(ref c, ref n, ref k, ref p, z); 

            // update input pointers

            InfBlock.UPDATE(s, z, b, k, n, p, q);

            return ReturnCode.Z_STREAM_END;
          }
          else
          {
            z.msg = "invalid literal/length code";

            InfBlock.UNGRAB(ref c, ref n, ref k, ref p, z); 

            // update input pointers

            InfBlock.UPDATE(s, z, b, k, n, p, q);

            return ReturnCode.Z_DATA_ERROR;
          }
        } while (true);
      } while (m >= max_lookahead && n >= 10);

      // Input or window space fell below what one more pair may need; inflate_codes carries on one
      // step at a time.
      InfBlock.UNGRAB(ref c, ref n, ref k, ref p, z);  

      // update input pointers
      InfBlock.UPDATE(s, z, b, k, n, p, q);

      return ReturnCode.Z_OK;
    }

    /// <summary>
    /// Returns when input or output runs out and keeps its progress in s.codes, so the next call
    /// resumes in the same mode. r carries the status from NEEDBITS and FLUSH back to the caller.
    /// </summary>
    internal static ReturnCode inflate_codes(InfBlock.inflate_blocks_state s, z_stream_s z, ReturnCode r)
    {
      uint j = 0;			// temporary storage
      uint tindex = 0;		// temporary pointer
      uint e = 0;			// extra bits or operation
      uint b = 0;			// bit buffer
      uint k = 0;			// bits in bit buffer
      uint p = 0;			// input data pointer
      uint n = 0;			// bytes available there
      uint q = 0;			// output window write pointer
      uint m = 0;			// bytes to end of window or read pointer
      int f = 0;			// pointer to copy strings from
      InfCodes.inflate_codes_state c = s.codes;

      uint max_lookahead;

      max_lookahead = (uint)XDeflate.Constant.MAX_MATCH;
      if (((XInflate.internal_state)z.state).compMethod == InfTrees.DEFLATE64)
        max_lookahead = 65538;

      // copy input/output information to locals (UPDATE macro restores)
      InfBlock.LOAD(ref p, ref n, ref b, ref k, ref q, ref m, z, s);

      // process input and output based on current state
      while (true)
        switch (c.mode)
        {			// waiting for "i:"=input, "o:"=output, "x:"=nothing
          case InfCodes.inflate_codes_mode.START:	// x: set up for LEN
            // Only hand over to inflate_fast when a whole pair cannot run out of window space or
            // input: max_lookahead bytes of space and 10 input bytes.
            if ((m >= max_lookahead) && (n >= 10))
            {
              // inflate_fast reads its own copy of the pointers from s and z, so they are saved
              // before the call and reloaded after it.
              InfBlock.UPDATE(s, z, b, k, n, p, q);
              r = inflate_fast(c.lbits, c.dbits, c.ltree, c.ltree_ndx, c.dtree, c.dtree_ndx, s, z);
              InfBlock.LOAD(ref p, ref n, ref b, ref k, ref q, ref m, z, s);

              if (r != ReturnCode.Z_OK)
              {
                // On Z_OK the fast loop stopped at a code boundary, so setting up LEN below is
                // correct.
                c.mode = (r == ReturnCode.Z_STREAM_END) ? InfCodes.inflate_codes_mode.WASH : InfCodes.inflate_codes_mode.BADCODE;
                break;
              }
            }
            c.need = c.lbits;
            c.tree = c.ltree;
            c.tree_ndx = c.ltree_ndx;
            c.mode = InfCodes.inflate_codes_mode.LEN;
            break;
          case InfCodes.inflate_codes_mode.LEN:	// i: get length/literal/eob next
            j = c.need;

            // When input runs out, NEEDBITS fails and the mode is unchanged, so this step repeats
            // on the next call.
            if (!InfBlock.NEEDBITS(j, ref k, ref b, ref n, ref p, q, s, z, ref r))
              return r;

            // j is lbits at the root, or a sub-table's width after a link.
            tindex = c.tree_ndx + (b & InfBlock.inflate_mask[j]);
            InfBlock.DUMPBITS(c.tree[tindex].bits, ref b, ref k);

            e = c.tree[tindex].exop;
            if (e == 0)
            {		// literal
              c.lit = c.tree[tindex]._base;
              c.mode = InfCodes.inflate_codes_mode.LIT;
              break;
            }

            if ((e & 32) != 0)
            {		// length
              c._get = e & 31;
              c.len = c.tree[tindex]._base;
              c.mode = InfCodes.inflate_codes_mode.LENEXT;
              break;
            }

            if ((e & 224) == 0)
            {		// next table
              // Stays in LEN and reads e more bits from the sub-table at the link's offset.
              c.need = e;
              c.tree_ndx = tindex + c.tree[tindex]._base;
              break;
            }

            if ((e & 64) != 0)
            {		// end of block
              c.mode = InfCodes.inflate_codes_mode.WASH;
              break;
            }

            c.mode = InfCodes.inflate_codes_mode.BADCODE;	// invalid code
            z.msg = "invalid literal/length code";
            r = ReturnCode.Z_DATA_ERROR;

            return InfBlock.LEAVE(b, k, n, p, q, s, z, r);
  #region LENEXT
          case InfCodes.inflate_codes_mode.LENEXT:	// i: getting length extra (have base)
            j = c._get;

            if (!InfBlock.NEEDBITS(j, ref k, ref b, ref n, ref p, q, s, z, ref r))
              return r;

            c.len += (b & InfBlock.inflate_mask[(int)j]);

            InfBlock.DUMPBITS(j, ref b, ref k);

            // A length is always followed by a distance code.
            c.need = c.dbits;
            c.tree = c.dtree;
            c.tree_ndx = c.dtree_ndx;
            c.mode = InfCodes.inflate_codes_mode.DIST;
            break;
  #endregion
  #region DIST
          case InfCodes.inflate_codes_mode.DIST:	// i: get distance next
            j = c.need;

            if (!InfBlock.NEEDBITS(j, ref k, ref b, ref n, ref p, q, s, z, ref r))
              return r;

            tindex = c.tree_ndx + (b & InfBlock.inflate_mask[(int)j]);
            InfBlock.DUMPBITS(c.tree[tindex].bits, ref b, ref k);

            e = c.tree[tindex].exop;

            // The distance tree is built with no simple symbols, so it has no literal or
            // end-of-block entries.
            if ((e & 32) != 0)
            {		// distance
              c._get = e & 31;
              c.dist = c.tree[tindex]._base;
              c.mode = InfCodes.inflate_codes_mode.DISTEXT;
              break;
            }
            else if ((e & 224) == 0)
            {	// next table
              c.need = e;
              c.tree_ndx = tindex + c.tree[tindex]._base;
              break;
            }

            c.mode = InfCodes.inflate_codes_mode.BADCODE;	// invalid code
            z.msg = "invalid distance code";
            r = ReturnCode.Z_DATA_ERROR;

            return InfBlock.LEAVE(b, k, n, p, q, s, z, r);
  #endregion
  #region DISTEXT
          case InfCodes.inflate_codes_mode.DISTEXT:	// i: getting distance extra
            j = c._get;

            if (!InfBlock.NEEDBITS(j, ref k, ref b, ref n, ref p, q, s, z, ref r))
              return r;

            c.dist += (b & InfBlock.inflate_mask[(int)j]);

            InfBlock.DUMPBITS(j, ref b, ref k);
            c.mode = InfCodes.inflate_codes_mode.COPY;
            break;
  #endregion
#region COPY
          case InfCodes.inflate_codes_mode.COPY:	// o: copying bytes in window, waiting for space
            // f is recomputed from q on resume, which works because the source always stays c.dist
            // behind q.
            f = (int)(q - c.dist);
            while (f < 0)
              f += (int)s.end; // wrap around to the end of the window

            while (c.len != 0)
            {
              // With no space left, try wrapping, then flushing and wrapping again. If there is
              // still no space, return and stay in COPY with the remaining c.len.
              if (m == 0)
              {
                InfBlock.WRAP(ref q, ref m, s);

                if (m == 0)
                {
                  InfBlock.FLUSH(s, z, ref m, ref q, ref r);
                  InfBlock.WRAP(ref q, ref m, s);

                  if (m == 0)
                  {
                    InfBlock.UPDATE(s, z, b, k, n, p, q);

                    return InfBlock.inflate_flush(s, z, r);
                  }
                }
              }

              // Output progressed, so the status becomes Z_OK whatever r held on entry.
              r = ReturnCode.Z_OK;

              // Byte by byte, so overlapping copies repeat recent output.
              s.window[q++] = s.window[f++];
              m--;

              // The source wraps at s.end independently of q.
              if (f == s.end)
                f = 0;
              c.len--;
            }

            c.mode = InfCodes.inflate_codes_mode.START;
            break; //Restart the decoding after copying a sequence
#endregion
          case InfCodes.inflate_codes_mode.LIT:	// o: got literal, waiting for output space
            // Same space handling as COPY; the literal stays in c.lit until there is room.
            if (m == 0)
            {
              InfBlock.WRAP(ref q, ref m, s);

              if (m == 0)
              {
                InfBlock.FLUSH(s, z, ref m, ref q, ref r);
                InfBlock.WRAP(ref q, ref m, s);
                if (m == 0)
                {
                  InfBlock.UPDATE(s, z, b, k, n, p, q);

                  return InfBlock.inflate_flush(s, z, r);
                }
              }
            }

            r = ReturnCode.Z_OK;

            s.window[q++] = (byte)c.lit; m--;

            c.mode = InfCodes.inflate_codes_mode.START;
            break;
          case InfCodes.inflate_codes_mode.WASH:		// o: got eob, possibly more output
            // A whole byte in the bit buffer was fetched past end-of-block, so hand it back to the
            // input for the next reader.
            if (k > 7)
            {		// return unused byte, if any
              k -= 8;
              n++;
              p--;		// can always return one
            }

            InfBlock.FLUSH(s, z, ref m, ref q, ref r);

            // Output is still waiting in the window, so stay in WASH until a later call has
            // flushed it all.
            if (s.read != s.write)
              return InfBlock.LEAVE(b, k, n, p, q, s, z, r);

            c.mode = InfCodes.inflate_codes_mode.END;
            goto case InfCodes.inflate_codes_mode.END;

          case InfCodes.inflate_codes_mode.END:
            r = ReturnCode.Z_STREAM_END;
            return InfBlock.LEAVE(b, k, n, p, q, s, z, r);

          case InfCodes.inflate_codes_mode.BADCODE:		// x: got error
            r = ReturnCode.Z_DATA_ERROR;
            return InfBlock.LEAVE(b, k, n, p, q, s, z, r);
          default:
            r = ReturnCode.Z_STREAM_ERROR;
            return InfBlock.LEAVE(b, k, n, p, q, s, z, r);
        }
    }

    /// <summary>
    /// Only clears the caller's reference.
    /// </summary>
    internal static void inflate_codes_free(ref inflate_codes_state c)
    {
      c = null;
    }

    /// <summary>
    /// Tree indexes start at 0 because huft_build puts the root table at the start of the array.
    /// </summary>
    internal static inflate_codes_state inflate_codes_new(
        uint bl, uint bd,
        InfTrees.inflate_huft[] tl,
        InfTrees.inflate_huft[] td)
    {
      inflate_codes_state c = new inflate_codes_state();

      c.mode = inflate_codes_mode.START;
      c.lbits = (byte)bl;
      c.dbits = (byte)bd;
      c.ltree = tl;
      c.ltree_ndx = 0;
      c.dtree = td;
      c.dtree_ndx = 0;

      return c;
    }
  }
}
