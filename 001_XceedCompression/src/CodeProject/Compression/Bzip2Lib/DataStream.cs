#region Namespaces
using System;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// A byte and 16-bit view of a block buffer, as bzip2 reads its UInt32 work arrays
  /// through UChar and UInt16 pointers.
  /// </summary>
  internal abstract class DataStream
  {
    internal abstract byte ReadByte( int index );

    internal abstract void WriteByte( int index, byte value );

    internal abstract UInt16 ReadUInt16( int index );

    internal abstract void WriteUInt16( int index, UInt16 value );
  }

  /// <summary>
  /// Little-endian byte and 16-bit views of one UInt32 array; an index counts bytes or 16-bit words.
  /// </summary>
  internal class DataStreamUInt32 : DataStream
  {
    internal DataStreamUInt32( ref UInt32[] data )
    {
      m_data = data;
    }

    internal override byte ReadByte( int index )
    {
      return ( byte )( m_data[ index >> 2 ] >> ( ( index & 3 ) << 3 ) );
    }

    internal override void WriteByte( int index, byte value )
    {
      int shift = ( index & 3 ) << 3;
      m_data[ index >> 2 ] = ( m_data[ index >> 2 ] & ~( 0xFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    internal override UInt16 ReadUInt16( int index )
    {
      return ( UInt16 )( m_data[ index >> 1 ] >> ( ( index & 1 ) << 4 ) );
    }

    internal override void WriteUInt16( int index, UInt16 value )
    {
      int shift = ( index & 1 ) << 4;
      m_data[ index >> 1 ] = ( m_data[ index >> 1 ] & ~( 0xFFFFu << shift ) ) | ( ( UInt32 )value << shift );
    }

    private UInt32[] m_data;
  }
}
