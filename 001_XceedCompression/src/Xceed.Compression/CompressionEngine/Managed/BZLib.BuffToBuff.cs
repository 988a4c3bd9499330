/*
 * Compresses or decompresses a whole byte array in one call by driving the streaming bzip2
 * routines through init, one compress or decompress call, and end, all on a local bz_stream. Each
 * method validates its arguments and points the stream at source and dest from index 0. It then
 * maps the streaming result to a single return code and, on success, writes the number of bytes
 * produced back into destLen.
 */
#region Namespaces
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Class is used for compressing and decompressing using the bzip2 algorithm.
  /// </summary>
  internal partial class BZLib
  {
    internal static BZReturnValue BZ2_bzBuffToBuffCompress( ref byte[] dest,
                                                    ref uint destLen,
                                                    ref byte[] source,
                                                    uint sourceLen,
                                                    int blockSize100k,
                                                    int verbosity,
                                                    int workFactor )
    {
      bz_stream strm = new bz_stream();
      BZReturnValue ret = BZReturnValue.BZ_CONFIG_ERROR;

      if( dest == null || source == null ||
           blockSize100k < 1 || blockSize100k > 9 ||
           verbosity < 0 || verbosity > 4 ||
           workFactor < 0 || workFactor > 250 )
        return BZReturnValue.BZ_PARAM_ERROR;

      // Zero selects the default work factor of 30, the same default BZ2_bzCompressInit applies.
      if( workFactor == 0 ) workFactor = 30;
      ret = BZ2_bzCompressInit( ref strm, blockSize100k, verbosity, workFactor, (char)0 );
      if( ret != BZReturnValue.BZ_OK )
        return ret;

      strm.next_in = source;
      strm.next_out = dest;
      strm.avail_in = sourceLen;
      strm.avail_out = destLen;

      // One FINISH call must consume all input and emit the whole stream, because nothing here
      // loops for more output space.
      ret = BZ2_bzCompress( ref strm, BZActions.BZ_FINISH );
      if( ret == BZReturnValue.BZ_STREAM_END )
      {
        // avail_out counts the unused part of dest, so destLen becomes the number of bytes
        // written; for example destLen 1000 with 400 left gives 600.
        destLen -= strm.avail_out;
        BZ2_bzCompressEnd( ref strm );
        return BZReturnValue.BZ_OK;
      }
      else if( ret == BZReturnValue.BZ_FINISH_OK )
      {
        BZ2_bzCompressEnd( ref strm );
        // BZ_FINISH_OK means the stream still had output pending when dest filled up, so the
        // result would be cut short.
        return BZReturnValue.BZ_OUTBUFF_FULL;
      }
      else
      {
        BZ2_bzCompressEnd( ref strm );
        return ret;
      }
    }

    internal static BZReturnValue BZ2_bzBuffToBuffDecompress( ref byte[] dest,
                                                      ref uint destLen,
                                                      ref byte[] source,
                                                      uint sourceLen,
                                                      bool small,
                                                      int verbosity )
    {
      bz_stream strm = new bz_stream();
      BZReturnValue ret = BZReturnValue.BZ_UNEXPECTED_EOF;

      if( dest == null || source == null ||
           verbosity < 0 || verbosity > 4 )
        return BZReturnValue.BZ_PARAM_ERROR;

      ret = BZ2_bzDecompressInit( ref strm, verbosity, small, (char)0 );
      if( ret != BZReturnValue.BZ_OK )
        return ret;

      strm.next_in = source;
      strm.next_out = dest;
      strm.avail_in = sourceLen;
      strm.avail_out = destLen;

      ret = BZ2_bzDecompress( ref strm );
      if( ret == BZReturnValue.BZ_STREAM_END )
      {
        // Same accounting as compression: destLen becomes the decompressed length.
        destLen -= strm.avail_out;
        BZ2_bzDecompressEnd( ref strm );
        return BZReturnValue.BZ_OK;
      }
      else if( ret == BZReturnValue.BZ_OK )
      {
        BZ2_bzDecompressEnd( ref strm );
        // The stream returned without reaching its end marker; strm can still be read after
        // BZ2_bzDecompressEnd, which only detaches its state. Free space left in dest is reported
        // as an unexpected end of input, and a full dest as OUTBUFF_FULL.
        if( strm.avail_out > 0 )
          return BZReturnValue.BZ_UNEXPECTED_EOF;
        else
          return BZReturnValue.BZ_OUTBUFF_FULL;
      }
      else
      {
        BZ2_bzDecompressEnd( ref strm );
        return ret;
      }
    }
  }  // class

}  //namespace
