/*
 * Supplies text encodings for zip names and comments. OEM437Encoding hands every conversion to
 * code page 437 from CodePagesEncodingProvider. That inner encoding is rebuilt whenever the
 * replacement byte for unencodable characters changes. OEMEncoding picks the current culture's OEM
 * code page and falls back to the shared OEM437 instance.
 */
using System;
using System.Globalization;
using System.Text;

namespace Xceed.Utils.Text
{
  // The IBM PC code page 437, the zip format's default text encoding, from the in-box
  // CodePagesEncodingProvider. A character it lacks is written as UnknownCharacterFallbackConversion.
  internal class OEM437Encoding : System.Text.Encoding
  {
    /// <summary>
    /// Shared instance returned by OEMEncoding; changing its fallback byte changes it for every
    /// user of that instance.
    /// </summary>
    public static readonly OEM437Encoding OEM437 = new OEM437Encoding();

    public OEM437Encoding()
      : base( 437 )
    {
    }

    public byte UnknownCharacterFallbackConversion
    {
      get
      {
        return m_fallback;
      }
      set
      {
        m_fallback = value;
      }
    }

    public override int GetByteCount( char[] chars, int index, int count )
    {
      return this.Inner.GetByteCount( chars, index, count );
    }

    public override int GetBytes( char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex )
    {
      return this.Inner.GetBytes( chars, charIndex, charCount, bytes, byteIndex );
    }

    public override int GetCharCount( byte[] bytes, int index, int count )
    {
      return this.Inner.GetCharCount( bytes, index, count );
    }

    public override int GetChars( byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex )
    {
      return this.Inner.GetChars( bytes, byteIndex, byteCount, chars, charIndex );
    }

    public override int GetMaxByteCount( int charCount )
    {
      return charCount + 1;
    }

    public override int GetMaxCharCount( int byteCount )
    {
      // Code page 437 is single-byte, so each byte decodes to exactly one char.
      return byteCount;
    }

    /// <summary>
    /// Built lazily; Item1 records the fallback byte the cached encoding was made with, so a new
    /// UnknownCharacterFallbackConversion value takes effect at the next conversion.
    /// </summary>
    private System.Text.Encoding Inner
    {
      get
      {
        // Read once into a local so the test and the returned encoding come from the same pair
        // even if another thread replaces m_inner meanwhile.
        Tuple<byte, System.Text.Encoding> inner = m_inner;

        if( inner == null || inner.Item1 != m_fallback )
        {
          byte fallback = m_fallback;
          // The fallback byte, cast to char, becomes the one-character replacement string for
          // encoding; decoding uses the standard replacement fallback.
          inner = new Tuple<byte, System.Text.Encoding>( fallback, CodePagesEncodingProvider.Instance.GetEncoding( 437,
            new EncoderReplacementFallback( ( ( char )fallback ).ToString() ), DecoderFallback.ReplacementFallback ) );
          m_inner = inner;
        }

        return inner.Item2;
      }
    }

    private byte m_fallback = 0x3f;
    private Tuple<byte, System.Text.Encoding> m_inner;
  }
}

namespace Xceed.Utils.Strings
{
  internal static class Encoding
  {
    // The OEM code page of the current culture; code page 437 where the culture has none other.
    public static System.Text.Encoding OEMEncoding
    {
      get
      {
        int codePage = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;

        // 437 is left to OEM437, whose replacement byte can be set; an unknown code page makes the
        // provider return null, which also ends at OEM437.
        if( codePage != 437 )
        {
          System.Text.Encoding encoding = CodePagesEncodingProvider.Instance.GetEncoding( codePage );

          if( encoding != null )
            return encoding;
        }

        return Xceed.Utils.Text.OEM437Encoding.OEM437;
      }
    }
  }
}
