#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// Little-endian byte and 16-bit views of one UInt32 array, as bzip2 reads its work arrays
  /// through UChar and UInt16 pointers; an index counts bytes or 16-bit words.
  /// </summary>
  internal class DataStream
  {
    protected DataStream( UInt32[] data )
    {
      m_data = data;
    }

    internal byte ReadByte( int index )
    {
      // index >> 2 picks the element and (index & 3) * 8 the shift, so byte 5 is bits 8 to 15 of
      // element 1.
      return ( byte )( m_data[ index >> 2 ] >> ( ( index & 3 ) << 3 ) );
    }

    internal void WriteByte( int index, byte value )
    {
      int shift = ( index & 3 ) << 3;
      // Only the target byte is cleared before the new value is or-ed in, so the other three bytes
      // of the element keep their values.
      m_data[ index >> 2 ] = ( m_data[ index >> 2 ] & ~( 0xFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    internal UInt16 ReadUInt16( int index )
    {
      return ( UInt16 )( m_data[ index >> 1 ] >> ( ( index & 1 ) << 4 ) );
    }

    internal void WriteUInt16( int index, UInt16 value )
    {
      int shift = ( index & 1 ) << 4;
      m_data[ index >> 1 ] = ( m_data[ index >> 1 ] & ~( 0xFFFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    private UInt32[] m_data;
  }

  /// <summary>
  /// The views of a UInt32 work array.
  /// </summary>
  internal class DataStreamUInt32 : DataStream
  {
    internal DataStreamUInt32( ref UInt32[] data )
      : base( data )
    {
    }
  }
}
