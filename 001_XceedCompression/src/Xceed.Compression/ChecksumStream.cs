/*
 * Passes reads and writes straight to an inner stream while keeping a running CRC-32 of every byte
 * that goes through, and can check it against an expected value at the end of reading. The CRC is
 * table driven: a 256-entry table built once from the reflected polynomial feeds a byte-at-a-time
 * loop, and the static CalculateCrc32 methods let callers continue a CRC over several buffers.
 */
using System;
using System.IO;

namespace Xceed.Compression
{
  public enum ChecksumType
  {
    CRC32
  }

  /// <summary>
  /// A pass-through stream that computes the checksum of the data read from or written to it. Given an
  /// expected checksum, reading to the end of the data checks it and throws a CompressionException
  /// when they differ.
  /// </summary>
  public class ChecksumStream : Stream
  {
    public ChecksumStream( Stream inner, ChecksumType type )
    {
      m_innerStream = inner;
    }

    public ChecksumStream( Stream inner, ChecksumType type, int expectedChecksum )
      : this( inner, type )
    {
      m_expectedChecksum = expectedChecksum;
      m_checkExpected = true;
    }

    /// <summary>
    /// The checksum of the data that went through the stream so far.
    /// </summary>
    public int Checksum
    {
      get
      {
        return m_checksum;
      }
    }

    /// <summary>
    /// Continues the CRC-32 <paramref name="crc32"/> (0 to start) over the given bytes.
    /// </summary>
    public static int CalculateCrc32( byte[] buffer, int offset, int count, int crc32 )
    {
      // The unchecked cast keeps the 32 bits as they are, so a CRC with the top bit set comes out
      // negative: 0xFFFFFFFF gives -1.
      return unchecked( ( int )CalculateCrc32( buffer, offset, count, ( uint )crc32 ) );
    }

    public static uint CalculateCrc32( byte[] buffer, int offset, int count, uint crc32 )
    {
      // The value is inverted on the way in and on the way out, so passing back an earlier result
      // continues it: the CRC of two buffers fed in turn equals that of both together, and 0
      // starts a fresh CRC.
      uint crc = ~crc32;
      for( int i = offset; i < offset + count; i++ )
        crc = Crc32Table[ ( crc ^ buffer[ i ] ) & 0xff ] ^ ( crc >> 8 );

      return ~crc;
    }

    private static readonly uint[] Crc32Table = BuildCrc32Table();

    private static uint[] BuildCrc32Table()
    {
      uint[] table = new uint[ 256 ];
      for( uint n = 0; n < 256; n++ )
      {
        uint c = n;
        // Eight shift steps, XORing in the polynomial whenever a 1 bit drops out, give the CRC
        // contribution of the byte value n.
        for( int k = 0; k < 8; k++ )
          c = ( c & 1 ) != 0 ? 0xEDB88320 ^ ( c >> 1 ) : c >> 1;

        table[ n ] = c;
      }

      return table;
    }

    public override bool CanRead
    {
      get
      {
        return m_innerStream != null && m_innerStream.CanRead;
      }
    }

    public override bool CanWrite
    {
      get
      {
        return m_innerStream != null && m_innerStream.CanWrite;
      }
    }

    public override bool CanSeek
    {
      get
      {
        return false;
      }
    }

    public override long Length
    {
      get
      {
        return m_innerStream.Length;
      }
    }

    public override long Position
    {
      get
      {
        return m_innerStream.Position;
      }
      set
      {
        throw new NotSupportedException( "A ChecksumStream cannot seek." );
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = m_innerStream.Read( buffer, offset, count );
      m_checksum = CalculateCrc32( buffer, offset, read, m_checksum );

      // The check runs only when a read asking for bytes gets none, that is at the end of the
      // inner data; stopping before that, or reading 0 bytes, never checks.
      if( read == 0 && count > 0 && m_checkExpected && m_checksum != m_expectedChecksum )
        throw new CompressionException( string.Format( "The checksum of the data (0x{0:X8}) does not match the expected checksum (0x{1:X8}).", m_checksum, m_expectedChecksum ) );

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_innerStream.Write( buffer, offset, count );
      // The inner write comes first, so the checksum only counts bytes the inner stream took
      // without throwing.
      m_checksum = CalculateCrc32( buffer, offset, count, m_checksum );
    }

    public override void Flush()
    {
      m_innerStream.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException( "A ChecksumStream cannot seek." );
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException( "A ChecksumStream cannot change its length." );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && m_innerStream != null )
      {
        m_innerStream.Dispose();
        m_innerStream = null;
      }

      base.Dispose( disposing );
    }

    private Stream m_innerStream;
    private int m_checksum;
    private int m_expectedChecksum;
    private bool m_checkExpected;
  }
}
