/*
 * Reads and writes the WinZip AES extra field, which carries an encrypted item's real compression
 * method and its AES key strength. Read validates the 7-byte payload and copies its values into
 * the ItemHeader. Write emits the field only for items encrypted with WinZipAes. CreateInstance
 * returns this same instance for every header, so the object keeps no per-item state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xceed.Utils.Exceptions;
using Xceed.Compression.Formats;
using Xceed.Cryptography;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  internal class AesExtraHeader : ExtraHeader
  {
    /// <summary>
    /// The value 0x9901 exceeds short.MaxValue, so the constructor casts it unchecked, giving a
    /// negative short with the same bits.
    /// </summary>
    public const ushort AesSignature = 0x9901;
    public const short VendorVersion = 2;
    public const short VendorID = 0x4541;

    public AesExtraHeader()
      : base( unchecked( ( short )AesSignature ) )
    {
    }

    public override bool Volatile
    {
      get
      {
        return true;
      }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return this;
    }

    public override bool Read( ItemHeader header, ItemHeader.TransientData transientData, byte[] data, int offset, int size, bool fromCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );
      if( data == null )
        throw new ArgumentNullException( "data" );
      if( offset < 0 || offset > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset is out of range." );
      if( size < 0 || ( offset + size ) > data.Length )
        ThrowException.ThrowArgumentOutOfRangeException( "size", size, "The size is out of range." );

      // The payload holds the version (2 bytes), the vendor ID (2), a strength byte (1) and the
      // compression method (2). BitConverter reads these in the machine's byte order.
      if( size < 7 )
        throw new InvalidZipStructureException( "The FileTimes extra header's reported size is too small." );

      short vendorVersion = BitConverter.ToInt16( data, offset );
      short vendorID = BitConverter.ToInt16( data, offset + 2 );
      byte integerMode = data[ offset + 4 ];
      short compressionMethod = BitConverter.ToInt16( data, offset + 5 );

      if( vendorVersion != 1 && vendorVersion != 2 )
        throw new FileSystemNotSupportedException( "Unknown AES extra header version.", null );
      if( vendorID != 'A' + ( 'E' << 8 ) )
        throw new FileSystemNotSupportedException( "Unknown AES extra header vendor ID.", null );
      if( integerMode < 1 || integerMode > 3 )
        throw new InvalidZipStructureException( "The AES extra header contains an invalid strength value." );

      // Strength codes map to key sizes: 1 gives 128, 2 gives 192 and 3 gives 256 bits.
      int strength = unchecked( ( int )integerMode * 64 + 64 );

      // The item's compression method is taken from this field and replaces the one from the main
      // header.
      header.CompressionMethod = unchecked( ( ZipCompressionMethod )compressionMethod );
      header.CompressionLevel = ItemHeader.ToCompressionLevel( header.CompressionMethod, header.GeneralBitFlags );
      header.EncryptionMethod = EncryptionMethod.WinZipAes;
      header.EncryptionStrength = strength;
      header.EncryptionVendorVersion = vendorVersion;

      return true;
    }

    public override short Write( ItemHeader header, ItemHeader.TransientData transientData, BinaryWriter writer, bool forCentralHeader )
    {
      if( header == null )
        throw new ArgumentNullException( "header" );
      if( writer == null )
        throw new ArgumentNullException( "writer" );

      if( !( header.Encrypted == true && header.EncryptionMethod == EncryptionMethod.WinZipAes ) )
        return 0;

      writer.Write( Signature );
      // The payload length is 7. Adding the 2-byte signature and the 2-byte length gives the 11
      // bytes that Write returns.
      writer.Write( ( short )7 );
      // Version 2 is always written, though Read also accepts version 1.
      writer.Write( AesExtraHeader.VendorVersion );
      writer.Write( AesExtraHeader.VendorID );

      // Reverses the mapping used in Read, so 256 gives (256 - 64) / 64 = 3. A strength below 128,
      // or 320 and above, falls outside 1-3 and throws.
      int integerMode = ( header.EncryptionStrength - 64 ) / 64;

      if( integerMode < 1 || integerMode > 3 )
        throw new FileSystemInternalException( "Unexpected encryption strength while writing AES extra header." );

      writer.Write( unchecked( ( byte )integerMode ) );
      writer.Write( unchecked( ( short )( ushort )header.CompressionMethod ) );

      return 11;
    }
  }
}
