/*
 * Reads and writes the fields of a zip header's extra field, with one subclass per field type,
 * keyed by its 16-bit signature, and UnknownExtraHeader keeping fields that no subclass handles as
 * raw bytes. Read gets a field's payload (size bytes from offset, after the 4-byte signature and
 * length) and sets values on the ItemHeader. Write emits the signature, a 16-bit payload length
 * and the payload, then returns the bytes written, or 0 when it writes nothing. A field read from
 * a local header changes the item only when Applies holds. ExtraHeaderList keeps an item's fields
 * in order and finds them by signature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Xceed.Zip
{
  // One field of a zip header's extra field. The instances in ZipHandler.AvailableExtraHeaders
  // are the prototypes: CreateInstance gives the one an item keeps in its own list.
  // A volatile header is not kept: it is written from the prototype each time.
  internal abstract class ExtraHeader
  {
    protected ExtraHeader( short signature )
    {
      m_signature = signature;
    }

    public short Signature
    {
      get
      {
        return m_signature;
      }
    }

    public virtual bool Volatile
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Subclasses whose values live in the ItemHeader return the prototype itself;
    /// UnknownExtraHeader returns a new object because it stores raw bytes for each item.
    /// </summary>
    public abstract ExtraHeader CreateInstance( ItemHeader header );

    /// <summary>
    /// Of the subclasses here, only UTF8FilenameExtraHeader returns false, for a field it does not
    /// use.
    /// </summary>
    public abstract bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader );

    /// <summary>
    /// The returned count includes the 4 bytes of signature and length, so a 16-byte payload
    /// returns 20.
    /// </summary>
    public abstract short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader );

    // A local header read into an item already known from the central header leaves it as it is.
    protected static bool Applies( ItemHeader header, bool fromCentralHeader )
    {
      // Streamed items take local-header fields as well, since Streaming makes this true.
      return fromCentralHeader || header.Streaming;
    }

    private short m_signature;
  }

  /// <summary>
  /// Keeps insertion order and allows duplicate signatures; Find returns the first match.
  /// </summary>
  internal class ExtraHeaderList : IEnumerable
  {
    public ExtraHeaderList()
    {
    }

    /// <summary>
    /// Copies the references, not the fields, so both lists share the same ExtraHeader objects. A
    /// null list gives an empty one.
    /// </summary>
    public ExtraHeaderList( ExtraHeaderList list )
    {
      if( list != null )
        m_list.AddRange( list.m_list );
    }

    public int Count
    {
      get
      {
        return m_list.Count;
      }
    }

    public ExtraHeader this[ int index ]
    {
      get
      {
        return m_list[ index ];
      }
    }

    public void Add( ExtraHeader header )
    {
      m_list.Add( header );
    }

    public void Remove( ExtraHeader header )
    {
      // Removes the first equal entry and does nothing when the header is absent.
      m_list.Remove( header );
    }

    public void RemoveAt( int index )
    {
      m_list.RemoveAt( index );
    }

    public void Clear()
    {
      m_list.Clear();
    }

    public ExtraHeader Find( int signature )
    {
      int index = this.FindIndex( signature );

      // Returns null when no field has the signature.
      return ( index < 0 ) ? null : m_list[ index ];
    }

    public int FindIndex( int signature )
    {
      // Both sides are compared as ushort, so an int signature matches the short stored. For
      // example, 0x8001 is stored as -32767 but still matches 0x8001 passed as an int. Returns -1
      // when there is no match.
      return m_list.FindIndex( delegate( ExtraHeader header ) { return ( ushort )header.Signature == ( ushort )signature; } );
    }

    public IEnumerator GetEnumerator()
    {
      return m_list.GetEnumerator();
    }

    private List<ExtraHeader> m_list = new List<ExtraHeader>();
  }

  // A field this library does not know: kept and written back as it was read.
  internal class UnknownExtraHeader : ExtraHeader
  {
    public UnknownExtraHeader( short signature )
      : base( signature )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new UnknownExtraHeader( this.Signature );
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // The copy keeps the stored bytes apart from data.
      byte[] buffer = new byte[ size ];
      Array.Copy( data, offset, buffer, 0, size );

      // Central and local payloads are kept apart because the two headers may carry different
      // bytes; a second field of the same kind replaces the first.
      if( fromCentralHeader )
        m_centralData = buffer;
      else
        m_localData = buffer;

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      // The local header gets the local bytes if any were read, otherwise the central bytes. The
      // central header gets the central bytes, falling back to the local ones. For example, a
      // field seen only in a local header is written into both headers.
      byte[] buffer = ( forCentralHeader || m_localData == null ) ? m_centralData : m_localData;

      if( buffer == null )
        buffer = m_localData;

      // A field never read writes nothing and returns 0.
      if( buffer == null )
        return 0;

      writer.Write( this.Signature );
      writer.Write( ( ushort )buffer.Length );
      writer.Write( buffer );

      // checked: a payload over 32763 bytes throws OverflowException rather than returning a
      // wrapped size.
      return checked( ( short )( buffer.Length + 4 ) );
    }

    private byte[] m_centralData;
    private byte[] m_localData;
  }

  // Zip64 extended information (0x0001): the 64-bit sizes, offset and disk that do not fit in the header.
  internal class Zip64ExtraHeader : ExtraHeader
  {
    public Zip64ExtraHeader()
      : base( 0x0001 )
    {
    }

    /// <summary>
    /// Volatile, so CreateInstance returns this prototype, and Write works from the current header
    /// values.
    /// </summary>
    public override bool Volatile
    {
      get
      {
        return true;
      }
    }

    public static bool NeedsZip64LocalExtraHeader( ItemHeader header )
    {
      // Uses >=, so a size of exactly 0xffffffff also needs the field.
      return ( header.CompressedSizeUnsigned >= 0xffffffff ) || ( header.UncompressedSizeUnsigned >= 0xffffffff );
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // A local field for an item known from its central header only records that a Zip64 field
      // existed; Write then emits the local field again.
      if( !Applies( header, fromCentralHeader ) )
      {
        header.HasZip64ExtraHeader = true;
        return true;
      }

      // Each read is checked against end, so a short payload leaves the later values unchanged.
      // Example: a central header with uncompressed size 0xffffffff, compressed size 1000 and
      // offset 0xffffffff has a 16-byte payload; bytes 0-7 give the uncompressed size and bytes
      // 8-15 the offset.
      int end = offset + size;

      // The fields are there, in this order, only for the header values set to all ones.
      if( ( header.UncompressedSizeUnsigned == 0xffffffff || !fromCentralHeader ) && offset + 8 <= end )
      {
        header.UncompressedSizeUnsigned = BitConverter.ToUInt64( data, offset );
        offset += 8;
      }

      if( ( header.CompressedSizeUnsigned == 0xffffffff || !fromCentralHeader ) && offset + 8 <= end )
      {
        header.CompressedSizeUnsigned = BitConverter.ToUInt64( data, offset );
        offset += 8;
      }

      if( fromCentralHeader && header.LocalHeaderOffsetUnsigned == 0xffffffff && offset + 8 <= end )
      {
        header.LocalHeaderOffsetUnsigned = BitConverter.ToUInt64( data, offset );
        offset += 8;
      }

      // The disk number takes 4 bytes, unlike the 8-byte values before it.
      if( fromCentralHeader && header.LocalHeaderDisk == 0xffff && offset + 4 <= end )
        header.LocalHeaderDisk = BitConverter.ToUInt32( data, offset );

      header.HasZip64ExtraHeader = true;
      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      short size = 0;

      // The local form always carries both sizes: a 16-byte payload, 20 bytes in all.
      if( !forCentralHeader )
      {
        // Left out when no Zip64 field was read and neither size reaches 0xffffffff.
        if( !header.HasZip64ExtraHeader && !NeedsZip64LocalExtraHeader( header ) )
          return 0;

        size = 16;
        writer.Write( this.Signature );
        writer.Write( size );
        writer.Write( header.UncompressedSizeUnsigned );
        writer.Write( header.CompressedSizeUnsigned );
        return ( short )( size + 4 );
      }

      // The central form holds only the values at or past their 32-bit limit (16-bit for the
      // disk), in the format's order. Example: only the offset is large, so size is 8 and 12 is
      // returned.
      bool uncompressed = header.UncompressedSizeUnsigned >= 0xffffffff;
      bool compressed = header.CompressedSizeUnsigned >= 0xffffffff;
      bool localOffset = header.LocalHeaderOffsetUnsigned >= 0xffffffff;
      bool disk = header.LocalHeaderDisk >= 0xffff;

      size = ( short )( ( uncompressed ? 8 : 0 ) + ( compressed ? 8 : 0 ) + ( localOffset ? 8 : 0 ) + ( disk ? 4 : 0 ) );

      // With no large value, the central header gets no Zip64 field.
      if( size == 0 )
        return 0;

      writer.Write( this.Signature );
      writer.Write( size );

      if( uncompressed )
        writer.Write( header.UncompressedSizeUnsigned );
      if( compressed )
        writer.Write( header.CompressedSizeUnsigned );
      if( localOffset )
        writer.Write( header.LocalHeaderOffsetUnsigned );
      if( disk )
        writer.Write( header.LocalHeaderDisk );

      return ( short )( size + 4 );
    }
  }

  // NTFS file times (0x000A): last write, last access and creation as FILETIMEs.
  internal class FileTimesExtraHeader : ExtraHeader
  {
    public FileTimesExtraHeader()
      : base( 0x000A )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      if( !Applies( header, fromCentralHeader ) )
        return true;

      int end = offset + size;
      offset += 4; // reserved

      // Walks records of tag, size and value, skipping each by its size; the loop stops when fewer
      // than 4 bytes are left.
      while( offset + 4 <= end )
      {
        ushort tag = BitConverter.ToUInt16( data, offset );
        ushort tagSize = BitConverter.ToUInt16( data, offset + 2 );
        offset += 4;

        // Tag 1 needs 24 bytes for three FILETIMEs. Both Has flags are set even when a time was 0
        // and became MinValue.
        if( tag == 0x0001 && tagSize >= 24 && offset + 24 <= end )
        {
          header.LastModifiedDateTime = FromFileTime( BitConverter.ToInt64( data, offset ) );
          header.LastAccessedDateTime = FromFileTime( BitConverter.ToInt64( data, offset + 8 ) );
          header.CreationDateTime = FromFileTime( BitConverter.ToInt64( data, offset + 16 ) );
          header.HasLastAccessDateTime = true;
          header.HasCreationDateTime = true;
        }

        offset += tagSize;
      }

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      // Without a last write time, the field is left out.
      if( header.LastModifiedDateTime == DateTime.MinValue )
        return 0;

      // A missing access or creation time is written as the last write time.
      DateTime lastAccess = header.HasLastAccessDateTime ? header.LastAccessedDateTime : header.LastModifiedDateTime;
      DateTime creation = header.HasCreationDateTime ? header.CreationDateTime : header.LastModifiedDateTime;

      writer.Write( this.Signature );
      // The payload is 32 bytes: 4 reserved, then tag and size (4), then three 8-byte times (24).
      // With the field's own signature and length, the total is 36.
      writer.Write( ( short )32 );
      writer.Write( 0 );
      writer.Write( ( short )0x0001 );
      writer.Write( ( short )24 );
      writer.Write( ToFileTime( header.LastModifiedDateTime ) );
      writer.Write( ToFileTime( lastAccess ) );
      writer.Write( ToFileTime( creation ) );

      return 36;
    }

    private static DateTime FromFileTime( long fileTime )
    {
      // Zero or negative FILETIMEs become MinValue, which Write treats as absent;
      // DateTime.FromFileTime returns local time.
      return ( fileTime <= 0 ) ? DateTime.MinValue : DateTime.FromFileTime( fileTime );
    }

    private static long ToFileTime( DateTime dateTime )
    {
      try
      {
        // MinValue is written as 0. So is a date before 1601 UTC, where ToFileTime throws
        // ArgumentOutOfRangeException.
        return ( dateTime == DateTime.MinValue ) ? 0 : dateTime.ToFileTime();
      }
      catch( ArgumentOutOfRangeException )
      {
        return 0;
      }
    }
  }

  // Extended timestamp (0x5455, "UT"): Unix times; the central header holds the last write time only.
  internal class ExtendedTimeStampExtraHeader : ExtraHeader
  {
    public ExtendedTimeStampExtraHeader()
      : base( 0x5455 )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // An empty payload has no flags byte and is ignored.
      if( !Applies( header, fromCentralHeader ) || size < 1 )
        return true;

      int end = offset + size;
      // Bit 0 means last write, bit 1 last access and bit 2 creation; the times that are present
      // follow in that order, 4 bytes each.
      byte flags = data[ offset++ ];

      if( ( flags & 1 ) != 0 && offset + 4 <= end )
      {
        // The last write time sets no Has flag; Write treats MinValue as absent instead.
        header.LastModifiedDateTime = FromUnixTime( BitConverter.ToInt32( data, offset ) );
        offset += 4;
      }

      if( ( flags & 2 ) != 0 && offset + 4 <= end )
      {
        header.LastAccessedDateTime = FromUnixTime( BitConverter.ToInt32( data, offset ) );
        header.HasLastAccessDateTime = true;
        offset += 4;
      }

      if( ( flags & 4 ) != 0 && offset + 4 <= end )
      {
        header.CreationDateTime = FromUnixTime( BitConverter.ToInt32( data, offset ) );
        header.HasCreationDateTime = true;
      }

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header.LastModifiedDateTime == DateTime.MinValue )
        return 0;

      bool access = !forCentralHeader && header.HasLastAccessDateTime;
      bool creation = !forCentralHeader && header.HasCreationDateTime;
      // The flags report every time the item has, even in the central form, which holds the last
      // write time only. Example: with all three times known, the local payload is 13 bytes (flags
      // plus 3×4) and the central payload is 5, both with flags 7.
      byte flags = ( byte )( 1 | ( header.HasLastAccessDateTime ? 2 : 0 ) | ( header.HasCreationDateTime ? 4 : 0 ) );
      short size = ( short )( 5 + ( access ? 4 : 0 ) + ( creation ? 4 : 0 ) );

      writer.Write( this.Signature );
      writer.Write( size );
      writer.Write( flags );
      writer.Write( ToUnixTime( header.LastModifiedDateTime ) );

      if( access )
        writer.Write( ToUnixTime( header.LastAccessedDateTime ) );
      if( creation )
        writer.Write( ToUnixTime( header.CreationDateTime ) );

      return ( short )( size + 4 );
    }

    private static DateTime FromUnixTime( int time )
    {
      // Seconds since 1970 UTC, converted to local time.
      return DateTimeOffset.FromUnixTimeSeconds( time ).LocalDateTime;
    }

    private static int ToUnixTime( DateTime dateTime )
    {
      long time = new DateTimeOffset( dateTime.ToUniversalTime() ).ToUnixTimeSeconds();
      // Clamped to the int range, so a time beyond int.MaxValue seconds is written as int.MaxValue
      // rather than wrapping.
      return ( int )Math.Max( int.MinValue, Math.Min( int.MaxValue, time ) );
    }
  }

  // Xceed Unicode extra field (0x554E, "NU"): signature "NUCX", the name and (central) the comment in UTF-16.
  internal class UnicodeExtraHeader : ExtraHeader
  {
    /// <summary>
    /// Must be in the first four bytes of the payload; a field without it is ignored.
    /// </summary>
    private const uint FieldSignature = 0x5843554E;

    public UnicodeExtraHeader()
      : base( 0x554E )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // Needs at least the 4-byte tag and the 2-byte name count.
      if( !Applies( header, fromCentralHeader ) || size < 6 || BitConverter.ToUInt32( data, offset ) != FieldSignature )
        return true;

      int end = offset + size;
      // Counts are in UTF-16 characters, doubled to get bytes: a count of 5 gives 10 bytes.
      int nameLength = BitConverter.ToUInt16( data, offset + 4 ) * 2;
      int commentLength = 0;
      offset += 6;

      // Only the central form has a comment count; a central field that ends before it is ignored.
      if( fromCentralHeader )
      {
        if( offset + 2 > end )
          return true;

        commentLength = BitConverter.ToUInt16( data, offset ) * 2;
        offset += 2;
      }

      // Unlike the other checks, a payload too short for its counts throws
      // InvalidZipStructureException.
      if( offset + nameLength + commentLength > end )
        throw new InvalidZipStructureException( "The Unicode extra header's reported size is too small." );

      if( nameLength > 0 )
      {
        // Forward slashes become the platform separator before FixFilename.
        string name = Encoding.Unicode.GetString( data, offset, nameLength ).Replace( '/', Xceed.Utils.Paths.Path.DirectorySeparatorChar );
        header.FileName = ItemHeader.FixFilename( name );
      }

      if( commentLength > 0 )
        header.FileComment = Encoding.Unicode.GetString( data, offset + nameLength, commentLength );

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header.UnicodeOnNonASCIIOnly && !transientData.ContainsNonASCII() )
        return 0;

      char[] name = transientData.FileNameArray;
      char[] comment = forCentralHeader ? transientData.FileCommentArray : new char[ 0 ];
      // Example: the central form with name "a.txt" (5 chars) and no comment has a payload of 6 +
      // 2 + 10 = 18, so 22 is returned. checked makes an oversized name or comment throw
      // OverflowException.
      short size = checked( ( short )( 6 + ( forCentralHeader ? 2 : 0 ) + ( name.Length + comment.Length ) * 2 ) );

      writer.Write( this.Signature );
      writer.Write( size );
      writer.Write( FieldSignature );
      writer.Write( ( ushort )name.Length );

      if( forCentralHeader )
        writer.Write( ( ushort )comment.Length );

      // Encoding.Unicode is UTF-16 little-endian, which matches the doubled counts.
      writer.Write( Encoding.Unicode.GetBytes( name ) );
      writer.Write( Encoding.Unicode.GetBytes( comment ) );

      return ( short )( size + 4 );
    }
  }

  // Info-ZIP Unicode path (0x7075, "up"): version 1, the CRC-32 of the name as stored, the name in UTF-8.
  internal class UTF8FilenameExtraHeader : ExtraHeader
  {
    public UTF8FilenameExtraHeader()
      : base( 0x7075 )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // Returns false and leaves the name as it is when the field does not apply, is shorter than
      // the version byte plus the 4-byte CRC, or has a version other than 1.
      if( !Applies( header, fromCentralHeader ) || size < 5 || data[ offset ] != 0x01 )
        return false;

      // The field no longer belongs to the name when the name was changed by a tool that did not know it.
      if( transientData.RawFileName != null )
      {
        // The stored CRC must equal the CRC-32 of the raw name bytes; with no RawFileName, the
        // name is taken without this check.
        int crc32 = Xceed.Compression.ChecksumStream.CalculateCrc32( transientData.RawFileName, 0, transientData.RawFileName.Length, 0 );

        if( crc32 != BitConverter.ToInt32( data, offset + 1 ) )
          return false;
      }

      // Everything after the first 5 bytes is the UTF-8 name.
      string name = Encoding.UTF8.GetString( data, offset + 5, size - 5 ).Replace( '/', Xceed.Utils.Paths.Path.DirectorySeparatorChar );
      header.FileName = ItemHeader.FixFilename( name );

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header.UnicodeOnNonASCIIOnly && !transientData.FileNameContainsNonASCII )
        return 0;

      // The CRC needs the raw name bytes; without them, Write throws InvalidOperationException.
      if( transientData.RawFileName == null )
        throw new InvalidOperationException( "ItemHeader for \"" + header.FileName + "\" didn't provide a raw file name to UTF8FilenameExtraHeader.Write()." );

      byte[] nameBuffer = Encoding.UTF8.GetBytes( transientData.FileNameArray );
      // Example: a 10-byte UTF-8 name gives a payload of 15, so 19 is returned.
      short size = checked( ( short )( 5 + nameBuffer.Length ) );

      writer.Write( this.Signature );
      writer.Write( size );
      writer.Write( ( byte )0x01 );
      // The CRC of RawFileName lets a reader see whether that stored name still matches this
      // field.
      writer.Write( Xceed.Compression.ChecksumStream.CalculateCrc32( transientData.RawFileName, 0, transientData.RawFileName.Length, 0 ) );
      writer.Write( nameBuffer );

      return ( short )( size + 4 );
    }
  }
}
