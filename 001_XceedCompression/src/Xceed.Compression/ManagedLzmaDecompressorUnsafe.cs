/*
 * Decompresses LZMA through the coder base. OnDecoding consumes the header that HeaderType
 * describes, applies the properties it holds to the decoder, and returns how many header bytes it
 * read. The header type is set at construction and can be changed later through HeaderType, which
 * affects the next OnDecoding.
 */
using System;
using Xceed.Compression.Coder;
using Xceed.Compression.LZMA;

namespace Xceed.Compression
{
  public partial class ManagedLzmaDecompressorUnsafe : CoderDecompressor, IManagedLzmaDecompressor
  {
    #region Constants fields

    protected const int LzmaZipHeaderSize = 4;
    protected const int LzmaPropertiesSize = 5;

    #endregion

    #region Private fields

    LZMAHeaderType m_headerType;
    NCompress.NLzma.CDecoder m_decoder;
    #endregion

    #region Constructors

    public ManagedLzmaDecompressorUnsafe()
      : this( -1, -1, LZMAHeaderType.Properties )
    {
    }

    public ManagedLzmaDecompressorUnsafe( LZMAHeaderType headerType )
      : this( -1, -1, headerType )
    {
    }

    public ManagedLzmaDecompressorUnsafe( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
      : base( compressedSize, uncompressedSize )
    {
      Licenser.VerifyLicense( FeatureID.LZMA );

      m_headerType = headerType;
    }

    ~ManagedLzmaDecompressorUnsafe()
    {
      Dispose( false );
    }

    #endregion

    #region Public properties

    public LZMAHeaderType HeaderType
    {
      get
      {
        return m_headerType;
      }
      set
      {
        m_headerType = value;
      }
    }

    #endregion

    #region Protected Methods

    protected override long OnDecoding()
    {
      long totalSize = 0;

      CoderInputStream coderInputStream = InputStream;	// makes sure the InputStream is created
      Byte[] props;
      Byte version, revision;
      UInt16 propertiesSize;

      if( m_headerType == LZMAHeaderType.Zip )
      {
        // The Zip layout is a version byte, a revision byte, then a UInt16 properties size read by
        // BitConverter at index 2, mirroring what the compressor writes.
        props = new Byte[ LzmaZipHeaderSize ];
        Read( coderInputStream, props, 0, LzmaZipHeaderSize );
        totalSize += LzmaZipHeaderSize;

        version = props[ 0 ];
        revision = props[ 1 ];

        // Only the version byte is checked: any value above 9 is rejected, and the revision is
        // used only in the message.
        if( version > 9 )
        {
          throw new NotSupportedException( String.Format( "LZMA version {0}.{1} is not supported.", version, revision ) );
        }

        propertiesSize = BitConverter.ToUInt16( props, 2 );
      }
      else
      {
        // Without a Zip header the size cannot be read, so the fixed 5-byte block is assumed.
        propertiesSize = LzmaPropertiesSize;
      }

      if( ( HeaderType & LZMAHeaderType.Properties ) != 0 )
      {
        props = new Byte[ propertiesSize ];
        Read( coderInputStream, props, 0, propertiesSize );
        totalSize += propertiesSize;

        SetLZMAProperties( props, 0, propertiesSize );
      }

      // Counts the header bytes consumed: a Zip header with size 5 plus the properties flag gives
      // 4 + 5 = 9, properties only gives 5, and neither gives 0.
      return totalSize;
    }

    public void SetLZMAProperties( Byte[] properties )
    {
      SetLZMAProperties( properties, 0, properties.Length );
    }

    #endregion



    protected override object CreateDecoder()
    {
      m_decoder = new NCompress.NLzma.CDecoder();
      return m_decoder;
    }

    protected override long GetProcessedSize()
    {
      // Valid only after CreateDecoder has assigned m_decoder.
      return ( ( long )m_decoder.GetInputProcessedSize() );
    }

  }  // Class ManagedLzmaDecompressorUnsafe
}  // Namespace Xceed.Compression
