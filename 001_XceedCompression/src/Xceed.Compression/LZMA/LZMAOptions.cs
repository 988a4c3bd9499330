/*
 * Holds the LZMA dictionary size and fast bytes for a compression level.
 */
using System;

namespace Xceed.Compression.LZMA
{
  public class LZMAOptions
  {
    public LZMAOptions()
    {
      SetTemplate( CompressionLevel.Normal );
    }

    // The LZMA SDK's choices for levels 0 to 9.
    public void SetTemplate( CompressionLevel level )
    {
      int value = ( int )level;

      // Level 0 gives 16 KB, 5 gives 16 MB, 6 gives 32 MB, and 7 to 9 give 64 MB with 64 fast
      // bytes instead of 32.
      m_dictionarySize = ( value <= 5 ) ? ( 1 << ( value * 2 + 14 ) ) : ( ( value == 6 ) ? ( 1 << 25 ) : ( 1 << 26 ) );
      m_fastBytes = ( value < 7 ) ? 32 : 64;
    }

    public int DictionarySize
    {
      get { return m_dictionarySize; }
    }

    public int FastBytes
    {
      get { return m_fastBytes; }
    }

    private int m_dictionarySize;
    private int m_fastBytes;
  }
}
