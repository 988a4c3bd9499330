// Stand-in for 7-Zip's LZMA coders (NCompress::NLzma::CEncoder / CDecoder), outside code of which
// no source came with the first commit: only the members Xceed.Compression calls, handing on to
// SharpCompress's LZMA (LzmaStream). The encoder always writes the end marker.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;
using Xceed.Compression.Coder;

namespace Xceed.Compression.NCompress.NLzma
{
  internal class CEncoder : IEncoder
  {
    public void SetCoderProperties( UInt32[] propIDs, UInt32[] properties, UInt32 numProperties )
    {
      for( UInt32 i = 0; i < numProperties; i++ )
      {
        if( propIDs[ i ] == kDictionarySize )
          m_dictionarySize = ( int )properties[ i ];
        else if( propIDs[ i ] == kNumFastBytes )
          m_numFastBytes = ( int )properties[ i ];
      }
    }

    public void WriteCoderProperties( Stream outStream )
    {
      // lc = 3, lp = 0, pb = 2, the values SharpCompress's encoder uses, then the dictionary size.
      outStream.WriteByte( ( 2 * 5 + 0 ) * 9 + 3 );
      outStream.Write( BitConverter.GetBytes( m_dictionarySize ), 0, 4 );
    }

    public void Encode( Stream outStream, Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData )
    {
      if( m_stream == null )
        m_stream = new LzmaStream( new LzmaEncoderProperties( true, m_dictionarySize, m_numFastBytes ), false, outStream );

      m_stream.Write( buffer, offset, count );

      if( endOfData )
        m_stream.Dispose();
    }

    private const UInt32 kDictionarySize = 1;
    private const UInt32 kNumFastBytes = 8;

    private int m_dictionarySize;
    private int m_numFastBytes;
    private LzmaStream m_stream;
  }

  internal class CDecoder : IDecoder
  {
    public void SetDecoderProperties( Byte[] properties )
    {
      m_properties = properties;
    }

    public void Code( Stream inStream, Stream outStream, Int64 inSize, Int64 outSize )
    {
      // LzmaStream refuses a known input size when the output is known to be empty: nothing to decode.
      if( ( outSize == 0 ) && ( inSize >= 0 ) )
      {
        m_processedSize = ( UInt64 )inSize;
        return;
      }

      // As 7-Zip's decoder, a known output size ends the decoding: the input size may count bytes that are not data (an encryption header).
      using( LzmaStream stream = new LzmaStream( m_properties, inStream, ( outSize < 0 ) ? inSize : -1, outSize ) )
      {
        stream.CopyTo( outStream );
        m_processedSize = ( UInt64 )inStream.Position;
      }
    }

    public UInt64 GetInputProcessedSize()
    {
      return m_processedSize;
    }

    private Byte[] m_properties;
    private UInt64 m_processedSize;
  }
}
