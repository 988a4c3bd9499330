using System;
using System.IO;
using Xceed.Compression.PPMd;
using Xceed.Utils.Exceptions;


namespace Xceed.Compression
{
  /// <summary>
  /// Compresses with a PPMd model built once in the constructor and released by Dispose.
  /// </summary>
  public class ManagedPPMdCompressor : Compressor, IDisposable
  {
    #region Public constants
    /// <summary>
    /// Defines the minimum value allowed for the model order
    /// </summary>
    public const Byte MinModelOrder = 2;
    /// <summary>
    /// Defines the default value used for the model order (when nothing is specified)
    /// </summary>
    public const Byte DefaultModelOrder = 8;
    /// <summary>
    /// Defines the maximum value allowed for the model order
    /// </summary>
    public const Byte MaxModelOrder = 16;

    /// <summary>
    /// Defines the minimum value allowed for the allocator size
    /// </summary>
    public const Int32 MinAllocatorSize = 1;
    /// <summary>
    /// Defines the maximum value allowed for the allocator size
    /// </summary>
    public const Int32 MaxAllocatorSize = 256;
    /// <summary>
    /// Defines the default value used for the allocator size (when nothing is specified)
    /// </summary>
    public const Byte DefaultAllocatorSize = 50;

    /// <summary>
    /// Defines the default value used for the model restoration method (when nothing is specified)
    /// </summary>
    public const ModelRestorationMethod DefaultModelRestorationMethod = ModelRestorationMethod.Restart;

    /// <summary>
    /// Defines the signature used when reading or writting to a PPMd stream.
    /// </summary>
    public const Int32 Signature = unchecked( ( Int32 )( 0x84ACAF8F ) );
    /// <summary>
    /// Defines the variant used when reading or writting to a PPMd stream. 
    /// </summary>
    public const Char Variant = 'I'; // Variant I
    #endregion
    /// <summary>
    /// Initializes a new instance of the ManagedPPMdCompressor class with default values
    /// </summary>
    public ManagedPPMdCompressor()
      : this( DefaultAllocatorSize, DefaultModelOrder, DefaultModelRestorationMethod )
    {
    }

    /// <summary>
    /// Initializes a new instance of the ManagedPPMdCompressor class with the specified attributes.
    /// </summary>
    public ManagedPPMdCompressor( Int32 allocatorSize, Byte modelOrder, ModelRestorationMethod method )
    {
      // The license is checked before the arguments, so it fails first.
      Licenser.VerifyLicense( FeatureID.PPMd );

      if( ( modelOrder < MinModelOrder ) || ( modelOrder > MaxModelOrder ) )
        ThrowException.ThrowArgumentOutOfRangeException( "modelOrder", modelOrder,
              String.Format( "Model order ({2}) must be between {0} and {1} inclusively",
              MinModelOrder, MaxModelOrder, modelOrder ) );

      if( ( allocatorSize < MinAllocatorSize ) || ( allocatorSize > MaxAllocatorSize ) )
        ThrowException.ThrowArgumentOutOfRangeException( "allocatorSize", allocatorSize,
              String.Format( "Allocator size ({2}) must be between {0} and {1} inclusively",
              MinAllocatorSize, MaxAllocatorSize, allocatorSize ) );

      // Create and initialize the model
      m_ppmd = new Model( allocatorSize );
      m_ppmd.InitializeEncode( modelOrder, method );
    }



    public void Dispose()
    {
      Dispose( true );

      GC.SuppressFinalize( this );
    }    

    protected virtual void Dispose( Boolean disposing )
    {
      // Clearing m_ppmd makes a second Dispose a no-op; with disposing false the model is dropped
      // without being disposed.
      if( m_ppmd != null )
      {
        if( disposing )
          m_ppmd.Dispose();

        m_ppmd = null;
      }
    }

    /// <summary>
    /// Computes the modelOrder, allocatorSize and method based on the compression level.
    /// </summary>
    public static void ComputePPMdOptions( CompressionLevel level, out Int32 allocatorSize, out Byte modelOrder, out ModelRestorationMethod method )
    {
      method = ModelRestorationMethod.Restart;
      // Zero or lower selects the smallest allocator and order; levels above Highest are clamped.
      if( level <= 0 )
      {
        allocatorSize = MinAllocatorSize;
        modelOrder = MinModelOrder;
        return;
      }
      else if( level > CompressionLevel.Highest )
        level = CompressionLevel.Highest;

      double factor = ( Int32 )level - 1;
      double compressionFactor;
      int baseAllocatorSize, allocatorSizeStartValue;
      Byte baseModelOrder, modelOrderStartValue;

      if( level <= CompressionLevel.Normal )
      {
        compressionFactor = ( Int32 )CompressionLevel.Normal - 1;//compressionlevel 6
        baseAllocatorSize = 49;
        allocatorSizeStartValue = MinAllocatorSize;
        baseModelOrder = 6;
        modelOrderStartValue = MinModelOrder;
      }
      else
      {
        compressionFactor = ( Int32 )CompressionLevel.Highest - 1;//compressionlevel 9
        baseAllocatorSize = 255;
        allocatorSizeStartValue = MinAllocatorSize;
        baseModelOrder = 14;
        modelOrderStartValue = MinModelOrder;
      }

      // Level 1 gives ratio 0 and the minimums 1 and 2. Normal gives ratio 1 on the lower scale,
      // so 1 + 49 = 50 and 2 + 6 = 8, the defaults. Highest gives 256 and 16, the maxima. The
      // casts truncate.
      double factorRatio = factor / compressionFactor;
      allocatorSize = ( Int32 )( factorRatio * baseAllocatorSize + allocatorSizeStartValue );
      modelOrder = ( Byte )( factorRatio * baseModelOrder + modelOrderStartValue );
    }

    /// <summary>
    /// Writes the PPMd Zip header to the stream.
    /// </summary>
    public static void WritePPMdZipHeader( Stream stream, Int32 allocatorSize, Byte modelOrder, ModelRestorationMethod method )
    {
      // Order 2..16 and size 1..256, the ranges the constructor enforces, become 1..15 and 0..255
      // so each fits the nibbles below.
      modelOrder = ( Byte )( modelOrder - 1 );
      allocatorSize = allocatorSize - 1;
      // Byte 0 holds the low four bits of the size in its high nibble and the order below them;
      // byte 1 holds the method over the size's high four bits. Example: size 50 and order 8 give
      // 49 = 0x31 and 7, so byte 0 is 0x17 and byte 1 ends in 3.
      Byte value = ( Byte )( ( allocatorSize << 4 ) | ( modelOrder ) );
      stream.WriteByte( value );

      value = ( Byte )( ( ( Byte )method << 4 ) | ( allocatorSize >> 4 ) );
      stream.WriteByte( value );
    }

    public override int Compress( byte[] buffer, int offset, int count, bool endOfData, out byte[] compressed )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer", "The buffer parameter cannot be null." );

      if( offset < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter must be zero." );

      if( count < 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );

      if( count > buffer.Length - offset )
        ThrowException.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      MemoryStream stream = new MemoryStream();
      Compress( buffer, offset, count, endOfData, stream );
      Int64 length = stream.Length;
      if( length > Int32.MaxValue )
        throw new OverflowException( "compressed size " + length.ToString() + " > int.MaxValue" );
      stream.Close();
      // GetBuffer can return an array longer than the data; only the first length bytes, the
      // returned count, are valid.
      compressed = stream.GetBuffer();
      return ( Int32 )length;
    }

    public virtual void Compress( Byte[] buffer, Int32 offset, Int32 count,
        Boolean endOfData, Stream compressed )
    {
      // CompressionException and exceptions that ExceptionFilter marks public pass through
      // unchanged; anything else is wrapped in CompressionInternalException.
      try
      {
        m_ppmd.Encode( compressed, buffer, offset, count, endOfData );
      }
      catch( CompressionException )
      {
        throw;
      }
      catch( Exception exception )
      {
        if( ExceptionFilter.IsPublicException( exception ) )
          throw;

        throw new CompressionInternalException( exception );
      }
    }
    #region Private members
    private Model m_ppmd;
    #endregion
  }
}
