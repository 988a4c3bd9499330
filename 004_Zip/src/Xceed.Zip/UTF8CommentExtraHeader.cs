using System;
using System.IO;
using System.Text;
using Xceed.Compression.Formats;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  internal class UTF8CommentExtraHeader : ExtraHeader
  {
    public const short UTF8CommentSignature = 0x6375; // "UC"

    public UTF8CommentExtraHeader()
      : base( UTF8CommentSignature )
    {
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      // Only the central header copy is read. A local copy is reported as not handled.
      if( fromCentralHeader == false )
        return false;

      if( header == null )
        throw new ArgumentNullException( "header" );
      if( data == null )
        throw new ArgumentNullException( "data" );
      if( offset < 0 || offset > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset is out of range." );
      if( size < 0 || ( offset + size ) > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size is out of range." );

      // The minimum is 1 version byte plus 4 CRC bytes.
      int minSizeHeader = 5;
      if( size < minSizeHeader )
        throw new InvalidZipStructureException( "The Info-Zip Unicode comment extra header's reported size is too small." );

      byte version = data[ offset ];
      offset++;

      // Any version other than 1 is left unparsed.
      if( version != 0x01 )
        return false;

      // The CRC-32 of the archival version comment inside the ZIP file.
      transientData.FileCommentCrc32 = BitConverter.ToUInt32( data, offset );
      offset += 4;

      // Whatever follows the version and CRC is the UTF-8 comment. For example, size 12 leaves 7
      // comment bytes.
      int commentLength = size - 5;
      if( commentLength > 0 )
      {
        header.FileComment = Encoding.UTF8.GetString( data, offset, commentLength );
        offset += commentLength;
      }
      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      // This header is written only in the central header.
      if( forCentralHeader == false )
        return 0;

      if( header == null )
        throw new ArgumentNullException( "header" );
      if( writer == null )
        throw new ArgumentNullException( "writer" );

      // When Unicode is wanted only for non-ASCII text, an ASCII comment gets no extra header.
      if( header.UnicodeOnNonASCIIOnly == true && transientData.FileCommentContainsNonASCII == false )
        return 0;

      if( String.IsNullOrEmpty( header.FileComment ) == true )
        return 0;

      if( transientData.FileCommentArray == null )
        throw new InvalidOperationException( "ItemHeader for \"" + header.FileName + "\" didn't provide a file comment char array to UTF8CommentExtraHeader.Write()." );
      if( transientData.RawFileComment == null )
        throw new InvalidOperationException( "ItemHeader for \"" + header.FileName + "\" didn't provide a raw file comment to UTF8CommentExtraHeader.Write()." );

      writer.Write( UTF8CommentExtraHeader.UTF8CommentSignature );

      //The version (always 0x01) (1 byte), CRC-32 (4 bytes) and Unicode string (not null-terminated) (Variable length)
      short size = 5;

      byte[] commentBuffer = Encoding.UTF8.GetBytes( transientData.FileCommentArray );
      // The data size must fit a short. With 5 fixed bytes, the comment is capped at 32762 bytes,
      // so size is at most 32767.
      short commentSize = unchecked( ( short )Math.Min( commentBuffer.Length, 32767 - size ) );
      size += commentSize;

      writer.Write( size );
      writer.Write( ( byte )0x01 );

      // The CRC-32 of the string (4 bytes):
      // The CRC-32 is confirming whether the current "Unicode comment" data belongs to the right "original comment data". 
      // In case the "Unicode file comment" information was not converted into its corresponding ASCII "original file comment data", 
      // it would not be possible to detect whether the stored "Unicode comment" is out-of-sync.
      uint crc32Comment = unchecked( ( uint )Xceed.Compression.ChecksumStream.CalculateCrc32( transientData.RawFileComment, 0, transientData.RawFileComment.Length, 0 ) );
      writer.Write( crc32Comment );

      if( commentSize > 0 )
        writer.Write( commentBuffer, 0, commentSize );

      // The returned size excludes the 2-byte signature and the 2-byte size field.
      return size;
    }
  }
}
