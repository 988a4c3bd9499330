/*
 * Pushes the options' dictionary size and fast bytes into the NCompress LZMA encoder before every
 * Compress and before writing its properties, so the property bytes describe the settings the
 * encoder actually uses.
 */
using System;
using Xceed.Compression.Coder;

namespace Xceed.Compression
{
  public partial class ManagedLzmaCompressorUnsafe
  {
    public override Int32 Compress( Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData, out Byte[] compressed )
    {
      SetCoderProperties();

      return base.Compress( buffer, offset, count, endOfData, out compressed );
    }

    protected void WriteLZMAProperties( CoderOutputStream outputStream )
    {
      SetCoderProperties();

      ( ( NCompress.NLzma.CEncoder )Encoder ).WriteCoderProperties( outputStream );
    }

    private void SetCoderProperties()
    {
      // 7-Zip's property ids kDictionarySize and kNumFastBytes.
      UInt32[] p = new UInt32[] { 1, 8 };
      // Values pair with the ids in p by position.
      UInt32[] d = new UInt32[] { ( UInt32 )m_options.DictionarySize, ( UInt32 )m_options.FastBytes };

      ( ( NCompress.NLzma.CEncoder )Encoder ).SetCoderProperties( p, d, ( UInt32 )p.Length );
    }
  }
}
