/*
 * Compresses with LZMA through the coder base. Constructors settle the options and header type,
 * CreateCoder supplies the LZMA encoder, and OnCoding writes any header bytes the header type asks
 * for before the compressed data. Level constructors chain to the options constructor, which
 * verifies the license and replaces null options with defaults, and then apply the level template.
 */
using System;
using Xceed.Compression;
using Xceed.Compression.Coder;
using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  public partial class ManagedLzmaCompressorUnsafe : CoderCompressor, IManagedLzmaCompressor
  {
    #region Constants fields

    protected const int LzmaZipHeaderSize = 4;
    protected const int LzmaPropertiesSize = 5;

    #endregion

    #region Private fields

    LZMAOptions m_options;
    LZMAHeaderType m_headerType;

    #endregion

    #region Constructors

    public ManagedLzmaCompressorUnsafe()
      : this( CompressionLevel.Normal )
    {
    }

    /// <summary>
    /// Chaining runs first, which guarantees m_options is non-null before SetTemplate is called.
    /// </summary>
    public ManagedLzmaCompressorUnsafe( CompressionLevel compressionLevel )
      : this( null, LZMAHeaderType.Properties )
    {
      m_options.SetTemplate( compressionLevel );
    }

    public ManagedLzmaCompressorUnsafe( CompressionLevel compressionLevel, LZMAHeaderType headerType )
      : this( null, headerType )
    {
      m_options.SetTemplate( compressionLevel );
    }

    public ManagedLzmaCompressorUnsafe( LZMAOptions options, LZMAHeaderType headerType )
    {
      Licenser.VerifyLicense( FeatureID.LZMA );

      if( options == null )
        options = new LZMAOptions();

      m_options = options;
      m_headerType = headerType;
    }
    #endregion

    #region Protected Methods

    protected override void OnCoding()
    {
      CoderOutputStream coderOutputStream = OutputStream;

      // Writes the Zip LZMAHeader, if required.
      if( m_headerType == LZMAHeaderType.Zip )
      {
        // The header is four bytes in all: two single bytes, which the decompressor reads as
        // version and revision, then the properties size 5 as a UInt16 in the platform byte order
        // from BitConverter.
        coderOutputStream.WriteByte( 9 );
        coderOutputStream.WriteByte( 20 );

        UInt16 propertiesSize = LzmaPropertiesSize;
        coderOutputStream.Write( ( BitConverter.GetBytes( propertiesSize ) ), 0, 2 );
      }

      // Writes the LZMA properties, if required.
      if( ( m_headerType & LZMAHeaderType.Properties ) != 0 )
        WriteLZMAProperties( coderOutputStream );
    }


    protected override object CreateCoder()
    {
      return new NCompress.NLzma.CEncoder();
    }

    public Byte[] WriteLZMAProperties()
    {
      // Capacity 5 matches the properties block, and the finally block disposes the stream even if
      // writing throws.
      CoderOutputStream outputStream = new CoderOutputStream( LzmaPropertiesSize );

      try
      {
        WriteLZMAProperties( outputStream );

        return ( outputStream.ToArray() );
      }
      finally
      {
        if( outputStream != null )
          outputStream.Dispose();
      }
    }

    #endregion
  }
}
