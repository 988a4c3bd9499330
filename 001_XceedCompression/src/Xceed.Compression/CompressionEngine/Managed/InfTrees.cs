namespace Xceed.Compression.CompressionEngine.Managed
{
  internal partial class InfTrees
  {
    /// <summary>
    /// Anything other than DEFLATE selects the 64 tables in inflate_trees_fixed and
    /// inflate_trees_dynamic, while InfCodes checks for DEFLATE64 exactly.
    /// </summary>
    internal const int DEFLATE = 8;     // compression method: deflate
    internal const int DEFLATE64 = 9;   // compression method: deflate64

    private static inflate_huft[] fixed_mem = null;

    /// <summary>
    /// Indexed by symbol - 257. The trailing zeros pad symbols 286 and 287, which the extra value
    /// 128 makes invalid.
    /// </summary>
    private static uint[] cplens = new uint[]{ /* Copy lengths for literal codes 257..285 */
			  		  3, 4, 5, 6, 7, 8, 9,
					  10, 11, 13, 15, 17, 19, 23, 27,
					  31, 35, 43, 51, 59, 67, 83, 99,
					  115, 131, 163, 195, 227, 258, 0, 0};

    private static uint[] cplext = new uint[]{ /* Extra bits for literal codes 257..285 */
						  0, 0, 0, 0, 0, 0, 0,
						  0, 1, 1, 1, 1, 2, 2, 2,
						  2, 3, 3, 3, 3, 4, 4, 4,
						  4, 5, 5, 5, 5, 0, 128, 128};

    /// <summary>
    /// Symbol 285 has base 3 with 16 extra bits in cplext64, covering 3..65538.
    /// </summary>
    private static uint[] cplens64 =	 new uint[]{ /* Copy lengths for literal codes 257..285 */
							  3, 4, 5, 6, 7, 8, 9,
							  10, 11, 13, 15, 17, 19, 23, 27,
							  31, 35, 43, 51, 59, 67, 83, 99,
							  115, 131, 163, 195, 227, 3, 0, 0};

    private static uint[] cplext64 =	 new uint[]{ /* Extra bits for literal codes 257..285 */
							  0, 0, 0, 0, 0, 0, 0,
							  0, 1, 1, 1, 1, 2, 2, 2,
							  2, 3, 3, 3, 3, 4, 4, 4,
							  4, 5, 5, 5, 5, 16, 128,128};

    /// <summary>
    /// DEFLATE builds the fixed distance tree from the first 30 entries and DEFLATE64 from all 32.
    /// The last base, 49153, plus 14 extra bits reaches 65536.
    /// </summary>
    private static uint[] cpdist = new uint[]{ /* Copy offsets for distance codes 0...31 */
						    1, 2, 3, 4, 5, 7, 9,
						    13, 17, 25, 33, 49, 65, 97, 129,
						    193, 257, 385, 513, 769, 1025, 1537,
						    2049, 3073, 4097, 6145, 8193, 12289,
						    16385, 24577, 32769, 49153};

    private static uint[] cpdext = new uint[]{ /* Extra bits for distance codes */
						    0, 0, 0, 0, 1, 1, 2,
						    2, 3, 3, 4, 4, 5, 5, 6,
						    6, 7, 7, 8, 8, 9, 9, 10,
						    10, 11, 11, 12, 12, 13, 13,
						    14, 14};

    internal class inflate_huft
    {
      internal byte exop;         // number of extra bits or operation
      internal byte bits;         // number of bits in this code or subcode
      internal uint _base;         // literal, length base, or distance base or table offset

      internal inflate_huft()
      {
        exop = 0;
        bits = 0;
        _base = 0;
      }

      internal inflate_huft(inflate_huft source)
      {
        exop = source.exop;
        bits = source.bits;
        _base = source._base;
      }
    }

    internal enum Constant
    {
      MANY  =1440,  // maximum size of a dynamic tree
      FIXEDH=544,
      BMAX  =15			// maximum bit length of any code
    }

    /// <summary>
    /// Builds the fixed-code trees from the DEFLATE code lengths: symbols 0-143 get 8 bits, 144-255
    /// get 9, 256-279 get 7 and 280-287 get 8. Returns Z_OK whatever the builds report.
    /// </summary>
    internal static ReturnCode inflate_trees_fixed(
        int method,
        ref uint bl,					
        ref uint bd,					
        ref inflate_huft[] tl,				
        ref inflate_huft[] td,				
        inflate_huft[] hp)			
    {
      int k;			// temporary variable

      uint MaxTableElements = 30;
      uint hn = 0;
      uint[] c = new uint[288];
      uint[] v = new uint[288];

      fixed_mem = new inflate_huft[(int)InfTrees.Constant.FIXEDH]; //new fixed_mem[0] to new fixed_mem[543]
      
      // literal table
      for (k = 0; k < 144; k++)
        c[k] = 8;

      for ( ; k < 256; k++)
        c[k] = 9;

      for ( ; k < 280; k++)
        c[k] = 7;

      for ( ; k < 288; k++)
        c[k] = 8;
      
      // 9 bits cover the longest fixed literal code, so the table has a single level.
      bl = 9; // literal/length code bits

      int start_ndx = 0;
      // 288 includes symbols 286 and 287, which are built as invalid entries.
      int num_codes = 288;
      // 0-255 are literals and 256 is end-of-block.
      uint maxSymbol = 257;	    // literal codes

      uint[] inflate_copy_lengths;
      uint[] inflate_copy_extra_bits;

      if (method != DEFLATE)
      {
        inflate_copy_lengths = cplens64;
        inflate_copy_extra_bits = cplext64;
      }
      else
      {
        inflate_copy_lengths = cplens;
        inflate_copy_extra_bits = cplext;
      }

      // make tables
      huft_build(c,				// code lengths
          (uint)start_ndx,				//starting index into array of code lengths
          (uint)num_codes,	// number of codes
          maxSymbol,			// number of "simple" codes
          inflate_copy_lengths,	// list base values for non-simple codes
          inflate_copy_extra_bits,  // list of extra bits for non-simple codes.
          ref tl,			// resulting tree
          ref bl,			// value of root.bits.
          hp,              // space for trees
          ref hn,          // filled by huft_build
          v);                    // working area

      // distance table
      if (method == DEFLATE64)
        MaxTableElements = 32;
      // Reuses c; only the first MaxTableElements lengths are overwritten, and only those are
      // read.
      for ( k = 0; k < MaxTableElements; k++) 
         c[k] = 5;

      // All fixed distance codes are 5 bits, so the table has a single level.
      bd = 5;  // distance code bits

      huft_build(c,			// code lengths
          0,                // starting index in code lengths
          MaxTableElements,	// number of codes
          0,				// number of "simple" codes
          cpdist,			// list base values for non-simple codes
          cpdext,         // list of extra bits for non-simple codes
          ref td,		    // resulting tree
          ref bd,           // value of root.bits
          hp,               // space for trees
          ref hn,           // filled by huft_build
          v);               // working area

      return ReturnCode.Z_OK;
    }

    /// <summary>
    /// Builds the tree for the 19 code-length symbols. All of them are simple, so _base holds the
    /// symbol itself.
    /// </summary>
    internal static ReturnCode inflate_trees_bits(
        uint[] c,		    // 19 code lengths
        ref uint bb,			    // bits tree desired/actual depth
        ref inflate_huft[] tb,		    // bits tree result
        inflate_huft[] hp,		    // space for trees
        z_stream_s z)          // for messages
    {
      uint hn = 0;
      uint[] v = new uint[19];
      int start_ndx = 0;
      int num_codes = 19;
      uint num_simple_codes = 19;

      // build code tree for decoding the extra bits
      ReturnCode r = huft_build(
                                c,      // lengths
                                (uint)start_ndx,// starting index
                                (uint)num_codes,// number of bit lengths = number of symbols
                                num_simple_codes, // number of "simple" codes
                                null,	// base values list = null for this tree
                                null,   // extra bits list = null for this tree
                                ref tb, // returned result
                                ref bb, // value of root.bits 
                                hp,     // space for trees
                                ref hn, // filled by huft_build
                                v); // working area
      
      if (r == ReturnCode.Z_DATA_ERROR)
        z.msg = "oversubscribed dynamic bit lengths tree";
      else if (r == ReturnCode.Z_BUF_ERROR || bb == 0)
      {
        z.msg = "incomplete dynamic bit lengths tree";
        r = ReturnCode.Z_DATA_ERROR;
      }
      return r;
    }

    /// <summary>
    /// c holds nl literal/length lengths followed by nd distance lengths, so the distance build
    /// starts at index nl.
    /// </summary>
    internal static ReturnCode inflate_trees_dynamic(
      int method,
        uint nl,			// called with 286 literal and size length codes
        uint nd,			// called with 30 distance codes
        ref uint[] c,		// total of 286 + 30 = 316 code lengths
        ref uint bl,			// literal desired/actual bit depth
        ref uint bd,			// distance desired/actual bit depth
        ref inflate_huft[] tl,		// literal tree result
        ref inflate_huft[] td,		// distance tree result
        ref inflate_huft[] hp,		// space for trees
        z_stream_s z)          // for messages
    {
      ReturnCode r;

      uint hn = 0;
      uint[] v = new uint[288];
      int lengths_offset = 0;
      uint num_literal_codes = nl;
      uint max_symbol = 257; // number of "simple" codes

      uint[] inflate_copy_lengths;
      uint[] inflate_copy_extra_bits;

      if (method != DEFLATE)
      {
        inflate_copy_lengths = cplens64;
        inflate_copy_extra_bits = cplext64;
      }
      else
      {
        inflate_copy_lengths = cplens;
        inflate_copy_extra_bits = cplext;
      }

      // literal/length tree
      r = huft_build(c,      // code lengths
          (uint)lengths_offset, // index start in code length array
          num_literal_codes,   // number of symbols
          max_symbol,   // number of "simple" codes
          inflate_copy_lengths,// list base values for non-simple codes
          inflate_copy_extra_bits,
          ref tl,   // resulting normal tree
          ref bl,   // value of root.bits
          hp,    // space for trees
          ref hn,        // filled by huft_build
          v);    // working area

      // An empty literal/length tree is rejected, and any other status is reported as a data error
      // except Z_MEM_ERROR.
      if (r != ReturnCode.Z_OK || bl == 0)
      {
        if (r == ReturnCode.Z_DATA_ERROR)
          z.msg = "oversubscribed literal/length tree";

        else if (r != ReturnCode.Z_MEM_ERROR)
        {
          z.msg = "incomplete literal/length tree";
          r = ReturnCode.Z_DATA_ERROR;
        }

        return r;
      }

      // distance tree
      r = huft_build(c,       // code lengths
          nl,					// start index 
          nd,                 // number of codes = distance codes
          0,				    // number of "simple" codes
          cpdist,		        // list base values for distance codes
          cpdext,         // list of extra bits for non-simple codes
          ref td,			    // resulting tree
          ref bd,			    // value of root.bits
          hp,               // space for trees
          ref hn,           // filled by huft_build
          v);               // working area        
      // An empty distance tree is allowed only when nl is at most 257, where no length symbols
      // exist and no distance can be needed.
      if (r != ReturnCode.Z_OK || (bd == 0 && nl > 257))
      {
        if (r == ReturnCode.Z_DATA_ERROR)
          z.msg = "oversubscribed distance tree";

        else if (r == ReturnCode.Z_BUF_ERROR)
        {
          z.msg = "incomplete distance tree";
          r = ReturnCode.Z_DATA_ERROR;
        }
        else if (r != ReturnCode.Z_MEM_ERROR)
        {
          z.msg = "empty distance tree with lengths";
          r = ReturnCode.Z_DATA_ERROR;
        }
        return r;
      }

      return ReturnCode.Z_OK;
    }
  }
}
