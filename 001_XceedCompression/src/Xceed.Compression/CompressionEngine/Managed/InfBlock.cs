/*
 * Decodes the block layer of a deflate-style compressed stream as a resumable state machine.
 * inflate_blocks reads each block header, copies stored blocks straight into a circular output
 * window, builds Huffman tables for dynamic blocks, hands fixed and dynamic blocks to InfCodes,
 * and drains the window into the caller's output through inflate_flush. The input position, bit
 * buffer and window write position are cached in locals by LOAD and written back by UPDATE or
 * LEAVE before every return and before InfCodes runs, so a later call resumes in the saved mode
 * once more input or output room exists. inflate_blocks_new must create the state first,
 * inflate_blocks_reset returns it to TYPE, and inflate_blocks_free releases it; when checking is
 * on, every flushed byte feeds a running Adler-32.
 */
using System;

namespace Xceed.Compression.CompressionEngine.Managed
{
    internal class InfBlock
    {
        /// <summary>
        /// Holds everything inflate_blocks needs to resume across calls: the current mode, progress
        /// within that mode, the decoding trees, and the circular window with its read and write
        /// positions.
        /// </summary>
        internal class inflate_blocks_state
        {
            internal InfBlock.inflate_block_mode mode;	// current inflate_block mode

            // mode dependent information
            internal uint left;			// if STORED, bytes left to copy

            /// <summary>
            /// Raw 14-bit dynamic header: low 5 bits are the literal/length count minus 257, next 5
            /// bits the distance count minus 1, top 4 bits the code-length-code count minus 4;
            /// BTREE and DTREE derive their loop limits from it.
            /// </summary>
            internal uint table;			// table lengths (14 bits)

            /// <summary>
            /// In BTREE it counts code-length codes read so far (a position in border); in DTREE it
            /// counts lengths filled into blens. Keeping it here lets a loop cut short by missing
            /// input resume.
            /// </summary>
            internal uint index;			// index into blens (or border)

            /// <summary>
            /// Sized in TABLE to hold every literal/length and distance length back to back; it is
            /// never smaller than 258, so the 19 code-length-code slots reached through border
            /// always fit.
            /// </summary>
            internal uint[] blens;			// bit lengths of codes

            internal uint bb;				// bit length tree depth

            internal InfTrees.inflate_huft[] tb;			// bit length decoding tree
            internal InfCodes.inflate_codes_state codes;		// if CODES, current state

            /// <summary>
            /// Records the compression method the fixed tables in tl/td were built for; dynamic
            /// blocks and reset set it to 0 because inflate_trees_dynamic receives the same hufts
            /// storage.
            /// </summary>
            internal uint treetype;		// bit lengths use nonstandard ordering
            internal uint bl;				// literal length tree depth

            internal uint bd;				// distance tree depth

            internal InfTrees.inflate_huft[] tl;			// literal/length/eob tree
            internal InfTrees.inflate_huft[] td;			// distance tree

            /// <summary>
            /// Low header bit of the current block; nonzero sends the machine to DRY instead of
            /// TYPE when the block ends.
            /// </summary>
            internal uint last;			// true if this block is the last block

            // mode independent information
            internal uint bitk;			// bits in bit buffer

            /// <summary>
            /// Bits are consumed from the low end; only the low bitk bits are valid.
            /// </summary>
            internal uint bitb;			// bit buffer

            internal InfTrees.inflate_huft[] hufts;		// single malloc for tree space

            /// <summary>
            /// Circular: bytes from read forward to write, wrapping at end, have been decoded but
            /// not yet delivered.
            /// </summary>
            internal byte[] window;		// sliding window

            /// <summary>
            /// Equals the window length passed to inflate_blocks_new and is the point where read
            /// and write wrap to 0.
            /// </summary>
            internal uint end;				// one byte after sliding window

            internal uint read;			// window read pointer

            internal uint write;			// window write pointer

            /// <summary>
            /// When true, inflate_flush feeds each delivered byte into check and copies it to
            /// z.adler.
            /// </summary>
            internal bool checkfn;		// check function

            internal uint check;			// check on output

        }

        /// <summary>
        /// Stored blocks go TYPE, LENS, STORED; fixed go TYPE, CODES; dynamic go TYPE, TABLE,
        /// BTREE, DTREE, CODES. Each block returns to TYPE, or after the last block goes to DRY
        /// then DONE. BAD never changes again.
        /// </summary>
        internal enum inflate_block_mode
        {
            TYPE = 0,	// get type bits (3, including end bit)

            LENS = 1,	// get lengths for stored

            STORED = 2,	// processing stored block

            TABLE = 3,	// get table lengths

            BTREE = 4,	// get bit lengths tree for a dynamic block

            DTREE = 5,	// get length, distance trees for a dynamic block

            CODES = 6,	// processing fixed or dynamic block

            DRY = 7,		// output remaining window bytes

            DONE = 8,	// finished last block, done

            BAD = 9		// got a data error--stuck here

        };

        /// <summary>
        /// inflate_blocks stores the i-th 3-bit code-length-code length at blens[border[i]]; the 19
        /// entries are a permutation of 0 to 18, so the same order also zeroes the ones not sent.
        /// </summary>
        private static uint[] border =
        {			// Order of the bit length code lengths
			16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2,14, 1, 15
		};

        /// <summary>
        /// Entry n has its low n bits set, for n from 0 to 16, and is used to cut n bits from the
        /// bit buffer; for example inflate_mask[3] is 7.
        /// </summary>
        internal static uint[] inflate_mask =
        {
		    0x00000000, 0x00000001, 0x00000003, 0x00000007, 0x0000000f,
		    0x0000001f, 0x0000003f, 0x0000007f, 0x000000ff, 0x000001ff,
		    0x000003ff, 0x000007ff, 0x00000fff, 0x00001fff, 0x00003fff, 0x00007fff, 0x0000ffff
	    };


        /// <summary>
        /// Runs the mode machine until input runs out, the window cannot take more stored bytes, an
        /// error occurs or DONE is reached, and returns through LEAVE or inflate_flush, so each
        /// return first delivers what it can. An incoming Z_BUF_ERROR stays unless a byte is
        /// consumed, copied or delivered.
        /// </summary>
        internal static ReturnCode inflate_blocks(ref inflate_blocks_state s, ref z_stream_s z, ReturnCode r)
        {
            uint t = 0;			// temporary storage
            uint b = 0;			// temporary storage
            uint k = 0;			// temporary storage

            // p, n, b, k, q and m shadow z.next_in_index, z.avail_in, s.bitb, s.bitk, s.write and
            // the contiguous free room after q; they are authoritative only inside this loop.
            uint p = 0;			// input data pointer
            uint n = 0;			// bytes available there
            uint q = 0;			// output window write pointer
            uint m = 0;			// bytes to end of window or read pointer
            ReturnCode rs;
            // copy input/output information to locals UPDATE macro restores

            LOAD(ref p, ref n, ref b, ref k, ref q, ref m, z, s);
            // process input based on current state
            while (true)
            {
                switch (s.mode)
                {
                    // Bit 0 of the three header bits marks the last block and bits 1-2 give the
                    // type; for example b & 7 equal to 5 (binary 101) is a last block of type 2,
                    // dynamic.
                    case inflate_block_mode.TYPE:
                        if (!NEEDBITS(3, ref k, ref b, ref n, ref p, q, s, z, ref r))
                            return r;

                        t = b & 7;
                        s.last = t & 1;

                        switch (t >> 1)
                        {
                            case 0:	// stored
                                // dump bits until block-type DUMPBITS(3)
                                DUMPBITS(3, ref b, ref k);

                                // After the 3 header bits are dropped, k & 7 is the number of bits
                                // left in a partly used byte; for example k = 13 discards 5 bits,
                                // so the length fields start on a byte boundary.
                                t = k & 7;					// go to byte boundary

                                DUMPBITS(t, ref b, ref k);

                                s.mode = inflate_block_mode.LENS;	// get length of stored block
                                break;

                            case 1:	// fixed
                                // Fixed tables are cached in s.hufts and rebuilt only when the
                                // stream's method differs from the one recorded in treetype.
                                if (s.treetype != ((XInflate.internal_state)z.state).compMethod)
                                {
                                    //Fixed mean either deflate or 64deflate, so if the compression method have change we must rebuild the fixed tree to match.
                                    s.treetype = (uint)((XInflate.internal_state)z.state).compMethod;
                                    InfTrees.inflate_trees_fixed(((XInflate.internal_state)z.state).compMethod, ref s.bl, ref s.bd, ref s.tl, ref s.td, s.hufts);
                                }

                                
                                // decompress until an end-of-block code
                                s.codes = InfCodes.inflate_codes_new(s.bl, s.bd, s.tl, s.td);
                                // Header bits are dumped only after allocation succeeds, so a
                                // failed allocation leaves them in the buffer.
                                if (null == s.codes)
                                {
                                    r = ReturnCode.Z_MEM_ERROR;
                                    return LEAVE(b, k, n, p, q, s, z, r);
                                }

                                DUMPBITS(3, ref b, ref k);

                                s.mode = inflate_block_mode.CODES;
                                break;
                            case 2:	// dynamic
                                DUMPBITS(3, ref b, ref k);

                                s.mode = inflate_block_mode.TABLE;
                                break;

                            case 3:	// illegal
                                DUMPBITS(3, ref b, ref k);

                                s.mode = inflate_block_mode.BAD;
                                z.msg = "invalid block type";

                                r = ReturnCode.Z_DATA_ERROR;

                                return LEAVE(b, k, n, p, q, s, z, r);
                        }

                        break;

                    case inflate_block_mode.LENS:
                        // The low 16 bits are the stored length and the high 16 must be its one's
                        // complement; for example length 0x0005 must come with 0xFFFA.
                        if (!NEEDBITS(32, ref k, ref b, ref n, ref p, q, s, z, ref r))
                            return r;

                        if (((~b >> 16) & 0xffff) != (b & 0xffff))
                        {
                            s.mode = inflate_block_mode.BAD;
                            z.msg = "invalid stored block lengths";
                            r = ReturnCode.Z_DATA_ERROR;

                            return LEAVE(b, k, n, p, q, s, z, r);
                        }
                        s.left = b & 65535;

                        k = b = 0;			// dump bits

                        // A zero-length stored block copies nothing and goes straight to DRY if it
                        // is the last block, otherwise to TYPE.
                        s.mode = ((s.left != 0) ? inflate_block_mode.STORED : (s.last != 0 ? inflate_block_mode.DRY : inflate_block_mode.TYPE));

                        break;

                    // Each pass copies min(left, n, m) bytes; for example left 1000, n 300 and m
                    // 4096 copies 300, and the next pass returns through LEAVE because n is then
                    // 0.
                    case inflate_block_mode.STORED:
                        if (n == 0)
                            return LEAVE(b, k, n, p, q, s, z, r);

                        // With no room at q, it first wraps q to the window start, then flushes to
                        // advance read and wraps again; only if the window is still full does it
                        // return, leaving the mode STORED.
                        if (m == 0)
                        {
                            WRAP(ref q, ref m, s);

                            if (m == 0)
                            {
                                FLUSH(s, z, ref m, ref q, ref r);

                                WRAP(ref q, ref m, s);

                                if (m == 0)
                                {
                                    UPDATE(s, z, b, k, n, p, q);


                                    return inflate_flush(s, z, r);
                                }
                            }
                        }
                        r = ReturnCode.Z_OK;

                        t = s.left;

                        if (t > n)
                            t = n;

                        if (t > m)
                            t = m;

                        // An exception from the copy becomes Z_INTERNAL_ERROR with a message; the
                        // mode stays STORED.
                        try
                        {
                            Array.Copy(z.next_in, p, s.window, q, t);
                        }
                        catch (System.ArgumentOutOfRangeException)
                        {
                            z.msg = "Out of range exception";

                            r = ReturnCode.Z_INTERNAL_ERROR;

                            return LEAVE(b, k, n, p, q, s, z, r);

                        }
                        catch (System.ArgumentException)
                        {
                            z.msg = "Argument exception";

                            r = ReturnCode.Z_INTERNAL_ERROR;

                            return LEAVE(b, k, n, p, q, s, z, r);

                        }
                        catch (System.Exception)
                        {
                            z.msg = "Unknown exception";

                            r = ReturnCode.Z_INTERNAL_ERROR;

                            return LEAVE(b, k, n, p, q, s, z, r);

                        }

                        p += t;

                        n -= t;
                        q += t;
                        m -= t;

                        // The block stays in STORED over as many passes and calls as needed until
                        // left reaches zero.
                        if ((s.left -= t) != 0)
                            break;

                        s.mode = (s.last != 0 ? inflate_block_mode.DRY : inflate_block_mode.TYPE);

                        break;

                    // For example, low five bits equal to 29 give 286 literal/length codes, and
                    // anything above 29 is rejected. The distance field is not range-checked here.
                    case inflate_block_mode.TABLE:
                        if (!NEEDBITS(14, ref k, ref b, ref n, ref p, q, s, z, ref r))
                            return r;

                        s.table = (t = (b & 0x3fff));
                        if ((t & 0x1f) > 29)
                        {
                            s.mode = inflate_block_mode.BAD;
                            z.msg = "too many length or distance symbols";
                            r = ReturnCode.Z_DATA_ERROR;

                            return LEAVE(b, k, n, p, q, s, z, r);
                        }
                        // The size is (257 + a) + (1 + b), one slot for every literal/length and
                        // distance length.
                        t = 258 + (t & 0x1f) + ((t >> 5) & 0x1f);
                        s.blens = new uint[t];

                        DUMPBITS(14, ref b, ref k);
                        s.index = 0;

                        s.mode = inflate_block_mode.BTREE;

                        break;

                    case inflate_block_mode.BTREE:

                        // Reads between 4 and 19 three-bit lengths, as 4 + (table >> 10) gives;
                        // index lives in s, so a read cut short by missing input resumes at the
                        // same code.
                        while (s.index < 4 + (s.table >> 10))
                        {
                            if (!NEEDBITS(3, ref k, ref b, ref n, ref p, q, s, z, ref r))
                                return r;
                            s.blens[border[s.index++]] = b & 7;

                            DUMPBITS(3, ref b, ref k);
                        }

                        while (s.index < 19)
                            s.blens[border[s.index++]] = 0;

                        // bb passes the requested tree depth by reference. Only a data error makes
                        // the state BAD; other failures return with mode BTREE and index 19, so a
                        // later call rebuilds the tree from the stored lengths.
                        s.bb = 7;
                        rs = InfTrees.inflate_trees_bits(s.blens, ref s.bb, ref s.tb, s.hufts, z);
                        if (rs != ReturnCode.Z_OK)
                        {
                            r = rs;

                            if (r == ReturnCode.Z_DATA_ERROR)
                            {
                                s.blens = null;
                                s.mode = inflate_block_mode.BAD;
                            }

                            return LEAVE(b, k, n, p, q, s, z, r);
                        }

                        s.index = 0;
                        s.mode = inflate_block_mode.DTREE;
                        break;

                    case inflate_block_mode.DTREE:
                        t = s.table;
                        uint i, j, c;
                        // Each symbol is found by indexing tb with the next bb bits. Values below
                        // 16 are lengths and are stored directly; 16 to 18 are repeat codes.
                        while (s.index < 258 + (t & 0x1f) + ((t >> 5) & 0x1f))
                        {
                            uint h;
                            InfTrees.inflate_huft l;

                            t = s.bb;

                            if (!NEEDBITS(t, ref k, ref b, ref n, ref p, q, s, z, ref r))
                                return r;

                            l = s.tb[b & inflate_mask[t]];

                            t = l.bits;
                            c = l._base;

                            if (c < 16)
                            {
                                DUMPBITS(t, ref b, ref k);		// byte is base bits

                                s.blens[s.index++] = c;
                            }
                            else
                            {
                                // c == 16..18
                                i = c == 18 ? 7 : c - 14;
                                // Code 16 repeats the previous length 3 plus 2 extra bits times,
                                // 17 writes 3 plus 3 extra bits zeros, and 18 writes 11 plus 7
                                // extra bits zeros; for example 17 with extra bits 5 writes 8
                                // zeros.
                                j = (uint)(c == 18 ? 11 : 3);

                                // Code and extra bits are requested together, so nothing is dumped
                                // until both are present; if input runs out, the same symbol is
                                // decoded again on the next call.
                                if (!NEEDBITS(t + i, ref k, ref b, ref n, ref p, q, s, z, ref r))
                                    return r;

                                DUMPBITS(t, ref b, ref k);

                                j = j + (b & inflate_mask[i]);

                                DUMPBITS(i, ref b, ref k);

                                i = s.index;
                                t = s.table;

                                // A run may not extend past the total length count, and code 16
                                // needs an earlier length to copy.
                                if (i + j > 258 + (t & 0x1f) + ((t >> 5) & 0x1f) || (c == 16 && i < 1))
                                {
                                    s.blens = null;
                                    s.mode = inflate_block_mode.BAD;
                                    z.msg = "invalid bit length repeat";
                                    r = ReturnCode.Z_DATA_ERROR;

                                    return LEAVE(b, k, n, p, q, s, z, r);
                                }
                                c = c == 16 ? s.blens[i - 1] : 0;
                                // j is at least 3 here; h counts the entries still to write after
                                // this one, and the loop stops once it reaches 0.
                                do
                                {
                                    h = j - 1;
                                    s.blens[i++] = c;
                                    j = h;
                                } while (h != 0);

                                s.index = i;
                            }

                            // t was reused for the symbol's bit count, so it is reloaded with
                            // table for the loop limit.
                            t = s.table;
                        }

                        s.tb = null;
                        {
                            InfTrees.inflate_huft[] hufts = null;
                            InfTrees.inflate_huft[] dhufts = null;

                            InfCodes.inflate_codes_state ecodes;

                            uint bl = 9;			// must be <= 9 for lookahead assumptions

                            uint bd = 6;			// must be <= 9 for lookahead assumptions

                            uint tbl;

                            tbl = s.table;

                            // Cleared because the dynamic trees are built in the same hufts
                            // storage that holds the fixed tables.
                            s.treetype = 0;

                            // Passes the literal/length count and the distance count; blens now
                            // holds both runs in that order.
                            rs = InfTrees.inflate_trees_dynamic(((XInflate.internal_state)z.state).compMethod, 257 + (tbl & 0x1f), 1 + ((tbl >> 5) & 0x1f), ref s.blens, ref bl, ref bd, ref hufts, ref dhufts, ref s.hufts, z);

                            if (rs != ReturnCode.Z_OK)
                            {
                                if (rs == ReturnCode.Z_DATA_ERROR)
                                {
                                    s.blens = null;
                                    s.mode = inflate_block_mode.BAD;
                                }
                                r = rs;

                                return LEAVE(b, k, n, p, q, s, z, r);
                            }

                            ecodes = InfCodes.inflate_codes_new(bl, bd, hufts, dhufts);

                            if (null == ecodes)
                            {
                                r = ReturnCode.Z_MEM_ERROR;

                                return LEAVE(b, k, n, p, q, s, z, r);
                            }

                            s.codes = ecodes;

                            // The lengths are no longer needed once the trees and code state
                            // exist.
                            s.blens = null;

                            s.mode = inflate_block_mode.CODES;
                        }
                        break;

                    case inflate_block_mode.CODES:
                        // UPDATE stores the locals into s and z, the only state passed to
                        // inflate_codes, and the LOAD below re-reads whatever it left there.
                        UPDATE(s, z, b, k, n, p, q);

                        // Any result other than Z_STREAM_END returns with the mode still CODES, so
                        // the same block resumes on the next call.
                        if ((rs = InfCodes.inflate_codes(s, z, r)) != ReturnCode.Z_STREAM_END)
                        {
                            r = rs;
                            return inflate_flush(s, z, r);
                        }

                        r = ReturnCode.Z_OK;
                        InfCodes.inflate_codes_free(ref s.codes);

                        LOAD(ref p, ref n, ref b, ref k, ref q, ref m, z, s);

                        if (s.last == 0)
                        {
                            s.mode = inflate_block_mode.TYPE;
                            break;
                        }

                        s.mode = inflate_block_mode.DRY;
                        break;
                    // Keeps flushing until read meets write; if output room runs out, it returns
                    // and retries DRY on the next call.
                    case inflate_block_mode.DRY:
                        FLUSH(s, z, ref m, ref q, ref r);

                        if (s.read != s.write)
                            return LEAVE(b, k, n, p, q, s, z, r);

                        s.mode = inflate_block_mode.DONE;
                        break;

                    case inflate_block_mode.DONE:
                        r = ReturnCode.Z_STREAM_END;

                        return LEAVE(b, k, n, p, q, s, z, r);

                    // BAD is never left, so every later call reports Z_DATA_ERROR again.
                    case inflate_block_mode.BAD:
                        r = ReturnCode.Z_DATA_ERROR;

                        return LEAVE(b, k, n, p, q, s, z, r);

                    default:
                        r = ReturnCode.Z_STREAM_ERROR;

                        return LEAVE(b, k, n, p, q, s, z, r);
                }
            }
        }


        /// <summary>
        /// Resets first, which frees any block-level code state and gives back a check value that
        /// is discarded here, then drops the window and tree storage and nulls the caller's
        /// reference.
        /// </summary>
        internal static ReturnCode inflate_blocks_free(ref inflate_blocks_state s, ref z_stream_s z)
        {
            uint check = 0;

            inflate_blocks_reset(s, ref z, ref check);

            s.window = null;

            s.hufts = null;

            s = null;

            return ReturnCode.Z_OK;
        }

        /// <summary>
        /// Returns the running check through c before clearing it. Only BTREE and DTREE own blens
        /// and only CODES owns code state, so only those are released. Setting read and write to 0
        /// empties the window, and with checking on the check restarts from Adler32's value for no
        /// data.
        /// </summary>
        internal static void inflate_blocks_reset(inflate_blocks_state s, ref z_stream_s z, ref uint c)
        {
            c = s.check;

            if (s.mode == inflate_block_mode.BTREE || s.mode == inflate_block_mode.DTREE)
                s.blens = null;

            if (s.mode == inflate_block_mode.CODES)
                InfCodes.inflate_codes_free(ref s.codes);

            s.mode = inflate_block_mode.TYPE;
            s.treetype = 0;
            s.bitk = 0;
            s.bitb = 0;
            s.read = s.write = 0;

            if (s.checkfn)
                z.adler = s.check = XZLib.Adler32(0, null, 0, 0);

        }

        /// <summary>
        /// Allocates InfTrees.Constant.MANY tree entries and a w-byte window. inflate_blocks
        /// depends on window, hufts and end being set here.
        /// </summary>
        internal static inflate_blocks_state inflate_blocks_new(ref z_stream_s z, bool check, uint w)
        {
            inflate_blocks_state s = new inflate_blocks_state();

            s.hufts = new InfTrees.inflate_huft[(int)InfTrees.Constant.MANY];

            s.window = new byte[w];
            s.end = w;

            s.checkfn = check;

            s.mode = inflate_block_mode.TYPE;

            uint check2 = 0;

            inflate_blocks_reset(s, ref z, ref check2);

            return s;
        }


        /// <summary>
        /// m is the contiguous free room from q. When q is behind read it stops one byte short of
        /// read, so q equal to read always means empty; otherwise it runs to end. For example end
        /// 32768, read 100, q 50 gives 49, and read 100, q 200 gives 32568.
        /// </summary>
        internal static void LOAD(ref uint p, ref uint n, ref uint b, ref uint k, ref uint q, ref uint m, z_stream_s z, inflate_blocks_state s)
        {
            p = z.next_in_index; n = z.avail_in;
            b = s.bitb; k = s.bitk;
            q = s.write; m = q < s.read ? s.read - q - 1 : s.end - q;
        }

        /// <summary>
        /// total_in grows by how far p has moved past next_in_index, so it stays exact only if
        /// next_in_index is not changed between LOAD and UPDATE.
        /// </summary>
        internal static void UPDATE(inflate_blocks_state s, z_stream_s z, uint b, uint k, uint n, uint p, uint q)
        {
            s.bitb = b;
            s.bitk = k;
            z.avail_in = n;

            z.total_in += p - z.next_in_index;
            z.next_in_index = p;

            s.write = q;
        }

        /// <summary>
        /// Adds whole input bytes above the k valid bits until at least j are held; for example k =
        /// 2 and j = 3 loads one byte, giving k = 10. If input runs out first, it saves state
        /// through LEAVE into r and returns false, and the caller must return r at once.
        /// </summary>
        internal static bool NEEDBITS(uint j, ref uint k, ref uint b, ref uint n, ref uint p, uint q, inflate_blocks_state s, z_stream_s z, ref ReturnCode r)
        {
            while (k < (j))
            {
                if (n != 0)
                    r = ReturnCode.Z_OK;
                else
                {
                    r = LEAVE(b, k, n, p, q, s, z, r);
                    return false;
                }

                b |= ((uint)NEXTBYTE(ref n, ref p, z)) << (int)k;

                k += 8;
            }

            return true;
        }

        /// <summary>
        /// The caller must already hold at least j bits, or k underflows.
        /// </summary>
        internal static void DUMPBITS(uint j, ref uint b, ref uint k)
        {
            b >>= (int)j;
            k -= (j);
        }

        /// <summary>
        /// The caller must have checked that n is nonzero.
        /// </summary>
        internal static byte NEXTBYTE(ref uint n, ref uint p, z_stream_s z)
        {
            n--;

            return z.next_in[p++];
        }

        /// <summary>
        /// Works like NEEDBITS but without the end-of-input check, so the caller must know enough
        /// bytes remain.
        /// </summary>
        internal static void GRABBITS(uint j, ref uint k, ref uint b, ref uint n, ref uint p, z_stream_s z)
        {
            while (k < j)
            {
                b |= ((uint)NEXTBYTE(ref n, ref p, z) << (int)k);
                k += 8;
            }
        }

        /// <summary>
        /// Returns whole unused bytes in the bit buffer to the input, limited to the bytes taken
        /// since z.avail_in was last stored; for example k = 19 with 5 bytes taken gives back 2 and
        /// leaves k = 3.
        /// </summary>
        internal static void UNGRAB(ref uint c, ref uint n, ref uint k, ref uint p, z_stream_s z)
        {
            c = z.avail_in - n;
            c = ((k >> 3) < c ? k >> 3 : c);

            n += c;
            p -= c;
            k -= (c << 3);
        }

        /// <summary>
        /// Every early return in inflate_blocks goes through here, so the cached positions are
        /// saved and pending output is delivered before the code is returned.
        /// </summary>
        internal static ReturnCode LEAVE(uint b, uint k, uint n, uint p, uint q, inflate_blocks_state s, z_stream_s z, ReturnCode r)
        {
            UPDATE(s, z, b, k, n, p, q);
            return inflate_flush(s, z, r);
        }

        /// <summary>
        /// q moves to 0 only when read is not 0; with read at 0, wrapping would make q equal read,
        /// and a full window would look empty.
        /// </summary>
        internal static void WRAP(ref uint q, ref uint m, inflate_blocks_state s)
        {
            if (q == s.end && s.read != 0)
            {
                q = 0;
                m = q < s.read ? s.read - q - 1 : s.end - q;
            }
        }

        /// <summary>
        /// Stores q so inflate_flush sees every written byte, then reloads q because inflate_flush
        /// may reset write to 0 at end, and recomputes m.
        /// </summary>
        internal static void FLUSH(inflate_blocks_state s, z_stream_s z, ref uint m, ref uint q, ref ReturnCode r)
        {
            s.write = q;
            r = inflate_flush(s, z, r);
            q = s.write;
            m = q < s.read ? s.read - q - 1 : s.end - q;
        }

        /// <summary>
        /// Copies pending bytes to next_out in at most two pieces: first from read to write or to
        /// end, then, if read reached end, from the window start to write. For example end 100,
        /// read 90, write 10 and 50 bytes of room copy 10 and then 10, leaving read at 10.
        /// </summary>
        internal static ReturnCode inflate_flush(inflate_blocks_state s, z_stream_s z, ReturnCode r)
        {
            uint n;
            uint p = 0;
            uint q = 0;

            p = z.next_out_index;
            q = s.read;

            n = (q <= s.write ? s.write : s.end) - q;

            if (n > z.avail_out)
                n = z.avail_out;

            // Z_BUF_ERROR becomes Z_OK once any byte moves, so the result shows whether progress
            // was made.
            if (n != 0 && r == ReturnCode.Z_BUF_ERROR)
                r = ReturnCode.Z_OK;

            z.avail_out -= n;
            z.total_out += n;

            if (s.checkfn)
                z.adler = s.check = XZLib.Adler32(s.check, s.window, q, n);

            Array.Copy(s.window, q, z.next_out, p, n);
            p += n;
            q += n;

            if (q == s.end)
            {
                q = 0;

                // When the writer stopped exactly at end, it is moved to 0 as well, so both
                // positions wrap together.
                if (s.write == s.end)
                    s.write = 0;

                n = s.write - q;

                if (n > z.avail_out)
                    n = z.avail_out;

                if (n != 0 && r == ReturnCode.Z_BUF_ERROR)
                    r = ReturnCode.Z_OK;

                z.avail_out -= n;
                z.total_out += n;

                if (s.checkfn)
                    z.adler = s.check = XZLib.Adler32(s.check, s.window, q, n);

                Array.Copy(s.window, q, z.next_out, p, n);
                p += n;
                q += n;
            }

            z.next_out_index = p;

            s.read = q;
            return r;
        }
    }
}
