#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The bzip2 block CRC: CRC-32 with polynomial 0x04C11DB7, most significant bit first.
  /// </summary>
  internal static class CRCTable
  {
    static CRCTable()
    {
      for( UInt32 i = 0; i < 256; i++ )
      {
        // The byte starts in the top eight bits because this CRC shifts left, most significant bit
        // first.
        UInt32 crc = i << 24;
        for( int bit = 0; bit < 8; bit++ )
          crc = ( ( crc & 0x80000000 ) != 0 ) ? ( crc << 1 ) ^ 0x04C11DB7 : crc << 1;
        BZ2_crc32Table[ i ] = crc;
      }
    }

    internal static void BZ_INITIALISE_CRC( ref UInt32 crcVar )
    {
      crcVar = 0xFFFFFFFF;
    }

    internal static void BZ_FINALISE_CRC( ref UInt32 crcVar )
    {
      crcVar = ~crcVar;
    }

    internal static void BZ_UPDATE_CRC( ref UInt32 crcVar, byte cha )
    {
      // The top byte of the running CRC, xored with the incoming byte, selects the table entry.
      crcVar = ( crcVar << 8 ) ^ BZ2_crc32Table[ ( crcVar >> 24 ) ^ cha ];
    }

    private static readonly UInt32[] BZ2_crc32Table = new UInt32[ 256 ];
  }
}
