using System;
using System.IO;
using System.Text;

using Xceed.Compression;
using Xceed.Utils.Streams;
using Xceed.Utils.Threading;
using Xceed.FileSystem.Threading;
using Xceed.Utils.Encryption;

namespace Xceed.Zip.ReaderWriter 
{
  /// <summary>
  /// Writes a Zip file to the specified output stream.
  /// </summary>
  /// <example>
  ///   <para>Creates a new Zip file in the specified file, adds 2 items, and closes the archive.</para>
  ///   <code>
  ///     using ( FileStream fileStream = File.Create( @"C:\MyZipFile.zip" ) )
  ///     {
  ///       ZipWriter zipWriter = new ZipWriter( fileStream );
  /// 
  ///       ZipItemLocalHeader zipItemLocalHeader = new ZipItemLocalHeader();
  /// 
  ///       zipItemLocalHeader.FileName = @"C:\MyFile1.txt";
  ///       zipWriter.WriteItemLocalHeader( zipItemLocalHeader );
  /// 
  ///       Stream stream = File.OpenRead( zipItemLocalHeader.FileName );
  ///       zipWriter.WriteItemData( stream );
  ///       stream.Close();
  /// 
  ///       zipItemLocalHeader = new ZipItemLocalHeader();
  ///       zipItemLocalHeader.FileName = @"C:\MyFile2.txt";
  ///       zipWriter.WriteItemLocalHeader( zipItemLocalHeader );
  /// 
  ///       stream = File.OpenRead( zipItemLocalHeader.FileName );
  ///       zipWriter.WriteItemData( stream );
  ///       stream.Close();
  ///       
  ///       zipWriter.CloseZipFile();
  ///     }
  ///   </code>
  /// </example>
  public class ZipWriter : IDisposable
  {
    /// <summary>
    /// Cycle: ACQUIRE_LOCAL_HEADER, then WRITE_LOCAL_HEADER once a header is accepted, WRITE_DATA
    /// after the first non-empty write, WRITE_DATA_DESCRIPTOR while finalizing, then back to the
    /// start. WRITE_CENTRAL_DIRECTORY is final.
    /// </summary>
    private ZipWriterState m_zipWriterState;
    private Stream m_originalOutputStream;
    private Stream m_innerStream;
    private bool m_closeOutputStream;
    private string m_encryptionPassword;

    private ulong m_uncompressedSize;
    private ulong m_compressedSize;
    private long m_streamPositionBeforeCompression;

    private CompressedStream m_compressedStream;
    private ChecksumStream m_checksumStream;
    private Stream m_zipWriterStream;

    /// <summary>
    /// Items whose local header is already written, in file order. The central directory and entry
    /// counts come from this list.
    /// </summary>
    private System.Collections.Generic.List<ReaderWriterItemInfo> m_itemInfoList;

    private ulong m_centralDirectoryOffset;
    private ulong m_centralDirectorySize;

    private ZipItemLocalHeader m_currentZipItemLocalHeader;
    private ReaderWriterItemInfo m_currentItemInfo;

    private bool m_zipFileClosed;
    private bool m_allowZip64;

    /// <summary>
    /// Event to track the number of bytes to be processed.
    /// </summary>
    public event EventHandler<ZipWriterByteProgressionEventArgs> ByteProgression;

    /// <summary>
    /// Initializes a new instance of the ZipWriter class.
    /// </summary>
    /// <param name="outputStream">The Stream to be used to write the Zip file.</param>
    public ZipWriter( Stream outputStream )
      : this( outputStream, false, false )
    {
    }

    /// <summary>
    /// Initializes a new instance of the ZipWriter class.
    /// </summary>
    /// <param name="outputStream">The Stream to be used to write the Zip file.</param>
    /// <param name="allowZip64Extensions">Specify true to allow the Zip format extensions to be used, otherwise false.</param>
    public ZipWriter( Stream outputStream, bool allowZip64Extensions )
      : this( outputStream, allowZip64Extensions, false )
    {
    }

    /// <summary>
    /// Initializes a new instance of the ZipWriter class.
    /// </summary>
    /// <param name="outputStream">The Stream to be used to write the Zip file.</param>
    /// <param name="allowZip64Extensions">Specify true to allow the Zip format extensions to be used, otherwise false.</param>
    /// <param name="allowOutputStreamClosure">Specify true to allow the access and closure of the underlying output stream, false otherwise.</param>
    public ZipWriter( Stream outputStream, bool allowZip64Extensions, bool allowOutputStreamClosure )
    {
      if( outputStream == null )
        throw new ArgumentNullException( "innerStream" );

      Licenser.VerifyLicense();

      // Kept unwrapped so OutputStream returns the caller's stream.
      m_originalOutputStream = outputStream;

      // Position is read for header offsets and compressed sizes, which a non-seekable stream need
      // not support. Stream.Null reports seekable but its position stays 0, so it is wrapped too.
      if( outputStream.CanSeek == false || outputStream.Equals( Stream.Null ) )
        outputStream = new PositionedStream( outputStream );

      m_innerStream = outputStream;

      m_itemInfoList = new System.Collections.Generic.List<ReaderWriterItemInfo>();

      m_uncompressedSize = 0;
      m_centralDirectorySize = 0;
      m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;

      m_allowZip64 = allowZip64Extensions;
      m_closeOutputStream = allowOutputStreamClosure;
      m_rfc2898DeriveBytesManager = new Rfc2898DeriveBytesManager();

      this.NumThreads = 0;
      this.MemoryPerThread = 0;

      m_textData = new ItemHeader.TransientData();

      // This is a pseudo writer which is used to access the writer's
      // full API. The backing stream is never actually used to write to a file.
      byte[] backingStore = new byte[ 65536 ];
      // publiclyVisible is true because GetBuffer is called on this stream. The 65536-byte buffer
      // cannot grow, so one header must fit in it; the position is reset to 0 after each header.
      MemoryStream ms = new MemoryStream( backingStore, 0, backingStore.Length, true, true );
      m_headerWriter = new BinaryWriter( ms, Encoding.UTF8 );
    }

    /// <summary>
    /// Finalizes the ZipWriter instance and flushes the inner Stream.
    /// </summary>
    ~ZipWriter()
    {
      // Passes false, so there is no closing and no stream writes, only field clearing; other
      // managed objects may already be finalized.
      this.Dispose( false );
    }

    /// <summary>
    /// Disposes the object.
    /// </summary>
    public void Dispose()
    {
      this.Dispose( true );
      System.GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Disposes the object.
    /// </summary>
    /// <param name="explicitDispose">Indicates if the object must be disposed explictly or because the finalizer has been called.</param>
    protected virtual void Dispose( bool explicitDispose )
    {
      // make sure dispose is not called twice
      if( m_itemInfoList == null )
        return;

      // Close errors are swallowed so they do not stop the rest of disposal.
      if( explicitDispose )
      {
        try
        {
          this.CloseZipFile();
        }
        catch
        {
        }

        if( m_closeOutputStream == true )
        {
          try
          {
            m_innerStream.Close();
          }
          catch
          {
          }
        }

        if( m_multiThreadManager != null )
        {
          m_multiThreadManager.Dispose();
          m_multiThreadManager = null;
        }
      }

      m_zipWriterStream = null;
      m_compressedStream = null;
      m_checksumStream = null;
      m_currentZipItemLocalHeader = null;
      m_currentItemInfo = null;
      m_encryptionPassword = null;
      // A null list marks the instance disposed, and the check at the top relies on it.
      m_itemInfoList = null;
    }

    /// <summary>
    /// Access to the archive's underlying output stream passed to this instance's constructor.
    /// </summary>
    /// <value>
    ///  <para>Stream</para>
    /// </value>
    /// <remarks>
    ///  The stream shall be read only until the archive has been closed.
    /// </remarks>
    public Stream OutputStream
    {
      get
      {
        return m_originalOutputStream;
      }
    }

    /// <summary>
    /// Access or change to this instance's ability (constructor argument and property combination) to access or close the archive's underlying output stream.
    /// </summary>
    /// <value>
    ///  <para>bool</para>
    /// </value>
    public bool AllowOutputStreamClosure
    {
      get
      {
        return m_closeOutputStream;
      }
      set
      {
        m_closeOutputStream = value;
      }
    }

    /// <summary>
    /// Access to this instance's ability (constructor argument) to create and access Zip64 archives.
    /// </summary>
    /// <value>
    ///  <para>bool</para>
    /// </value>
    public bool AllowZip64Extensions
    {
      get
      {
        return m_allowZip64;
      }
    }

    private IAesAlgorithmManager m_aesAlgorithmManager;

    /// <summary>
    /// Access or change the interface implementation which will generate the AES algorithm class. This must be set
    /// before any WinZip compatible AES encryption operations can be performed.
    /// </summary>
    /// <value>
    ///  <para>IAesAlgorithmManager</para>
    /// </value>
    public IAesAlgorithmManager AesAlgorithmManager
    {
      get
      {
        return m_aesAlgorithmManager;
      }
      set
      {
        m_aesAlgorithmManager = value;
      }
    }

    private bool m_allowUncompressedData;

    /// <summary>
    /// Access or change whether items whose data would not benefit from compression keep their specified compression method
    /// instead of being forced to a default method.
    /// </summary>
    /// <value>
    ///  <para>bool</para>
    /// </value>
    public bool AllowUncompressedData
    {
      get
      {
        return m_allowUncompressedData;
      }
      set
      {
        m_allowUncompressedData = value;
      }
    }
    
    private TextEncoding m_textEncoding;

    /// <summary>
    /// Access or change the text encoding type embedded in new item headers, which dictates whether their contents
    /// are treated as Ansi or Unicode (UTF8).
    /// </summary>
    /// <value>
    ///  <para>TextEncoding</para>
    /// </value>
    public TextEncoding TextEncoding
    {
      get
      {
        return m_textEncoding;
      }
      set
      {
        m_textEncoding = value;
      }
    }

    private bool m_useLocalMachineOEMCodePageForFilenames = false;

    /// <summary>
    /// Access or change whether the local machine's OEM code page is used to encode the item's embedded filename.
    /// </summary>
    /// <value>
    ///  <para>bool</para>
    /// </value>
    public bool UseLocalMachineOEMCodePageForFilenames
    {
      get
      {
        return m_useLocalMachineOEMCodePageForFilenames;
      }
      set
      {
        m_useLocalMachineOEMCodePageForFilenames = value;
      }
    }

    private byte m_unknownCharacterFallbackConversion = 0;

    /// <summary>
    /// Access or change the conversion value which shall replace an unknown character in an embedded filename if a conversion from Unicode
    /// to filename's OEM (Ansi) format is needed.
    /// </summary>
    /// <value>
    ///  <para>byte</para>
    /// </value>
    public byte UnknownCharacterFallbackConversion
    {
      get
      {
        return m_unknownCharacterFallbackConversion;
      }
      set
      {
        m_unknownCharacterFallbackConversion = value;
      }
    }

    private bool m_useUnsafeCompressionMethodVersions;

    /// <summary>
    /// Access or change to this instance's ability to create items of specified external formats in their unsafe version.
    /// </summary>
    /// <value>
    ///  <para>bool</para>
    /// </value>
    public bool UseUnsafeCompressionMethodVersions
    {
      get
      {
        return m_useUnsafeCompressionMethodVersions;
      }
      set
      {
        m_useUnsafeCompressionMethodVersions = value;
      }
    }

    private ItemHeader.TransientData m_textData;
    private BinaryWriter m_headerWriter; // A pseudo writer
    private Encoding m_defaultPasswordTextEncoding;

    private Rfc2898DeriveBytesManager m_rfc2898DeriveBytesManager;

    /// <summary>
    /// Access or change the the default text encoding of the password to be used to encrypt or decrypt items. 
    /// </summary>
    /// <value>
    ///  <para>Encoding</para>
    /// </value>
    public Encoding DefaultPasswordTextEncoding
    {
      get
      {
        return m_defaultPasswordTextEncoding;
      }
      set
      {
        m_defaultPasswordTextEncoding = value;
      }
    }

    /// <summary>
    /// Overwritten by every WriteItemLocalHeader call, so these initial values matter only before
    /// the first item.
    /// </summary>
    private CompressionMethod m_compressionMethod = CompressionMethod.Deflated64;
    private CompressionLevel m_compressionLevel = CompressionLevel.Normal;
    private EncryptionMethod m_encryptionMethod = EncryptionMethod.Compatible;

    /// <summary>
    /// Writes the Local Item Header and prepares the Zip File to have data written to it afterwards.
    /// Updates transitional values and outputting associated physical requirements as necessary.
    /// A null parameter value (or omission) indicates a finalizing call for the current item (if any).
    /// </summary>
    /// <param name="zipItemLocalHeader">A ZipItemLocalHeader specifying the final item header parameters to be written in the current finalizing pass or null to indicate an item not specified.</param>
    public void WriteItemLocalHeader( ZipItemLocalHeader zipItemLocalHeader )
    {
      //-- Finalizing current item if any

      if( m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER )
      {
        // there is no data for the directories
        m_currentItemInfo.Streaming = true;
        // No data arrived for this item, so it is written as an empty, unencrypted Stored entry
        // with zero sizes and CRC. It gets no Zip64 extra field and no data descriptor, whatever
        // its header requested.
        m_currentItemInfo.HasZip64ExtraHeader = false;
        m_currentItemInfo.Encrypted = false;
        m_currentItemInfo.HasDescriptorHeader = false;
        m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Stored;
        m_currentItemInfo.CompressionLevel = CompressionLevel.Normal;
        m_currentItemInfo.Crc32 = 0;
        m_currentItemInfo.CompressedSizeUnsigned = 0;
        m_currentItemInfo.UncompressedSizeUnsigned = 0;

        m_currentItemInfo.LocalHeaderOffset = m_innerStream.Position;

        try
        {
          // The header is serialized into the pseudo writer's buffer, and only the bytes written
          // since startPosition are copied to the output.
          System.IO.MemoryStream memoryStream = ( System.IO.MemoryStream ) m_headerWriter.BaseStream;
          long startPosition = memoryStream.Position;
          m_currentItemInfo.WriteLocalHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
          byte[] headerBuffer = memoryStream.GetBuffer();
          int headerSize = checked( ( int ) ( memoryStream.Position - startPosition ) );
          m_innerStream.Write( headerBuffer, 0, headerSize );
        }
        finally
        {
          // reset the writer to overwrite the header next time
          m_headerWriter.BaseStream.Position = 0;
        }

        // Added after its header is written, so list order matches file order and the central
        // directory follows it.
        this.AddItem( m_currentItemInfo );

        //prepare for new item
        m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;         
      }
      else if( m_zipWriterState == ZipWriterState.WRITE_DATA )
      {
        m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;

        this.WriteItemDataDescriptor( m_currentItemInfo );
        m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;         
      }
        
      //-- Return if user specified a finalizing call only (null value)
      if( zipItemLocalHeader == null )
        return;            


      //-- Start of new current item

      if( m_zipWriterState == ZipWriterState.WRITE_CENTRAL_DIRECTORY )
        throw new InvalidOperationException( "The Zip file has been completed. No new items can be added." );
     
      // test the parameters
      this.PrepareCompressionParameters( zipItemLocalHeader );

      // ( Now up to the user to query and write data )
      m_zipWriterState = ZipWriterState.WRITE_LOCAL_HEADER;
    }

    private void PrepareCompressionParameters( ZipItemLocalHeader zipItemLocalHeader )
    {
      this.PrepareCompressionParameters( zipItemLocalHeader, out m_currentZipItemLocalHeader, out m_compressionMethod, out m_compressionLevel, out m_encryptionMethod, out m_encryptionPassword, out m_currentItemInfo, out m_compressedSize, out m_uncompressedSize );
    }

    /// <summary>
    /// Shared by the sequential path, whose out arguments are the writer's own fields, and by
    /// MultiThreadItem, which passes its own. Out arguments alias the caller's variables, so on the
    /// sequential path the fields are already replaced when this throws.
    /// </summary>
    private void PrepareCompressionParameters( ZipItemLocalHeader zipItemLocalHeader, out ZipItemLocalHeader currentZipItemLocalHeader, out CompressionMethod compressionMethod, out CompressionLevel compressionLevel, out EncryptionMethod encryptionMethod, out string encryptionPassword, out ReaderWriterItemInfo currentItemInfo, out ulong compressedSize, out ulong uncompressedSize )
    {
      bool useUnsafeCompressionMethodVersions = m_useUnsafeCompressionMethodVersions;
      compressionMethod = zipItemLocalHeader.CompressionMethod;

      // A method value of 1000 + n is treated as method n with unsafe versions enabled. Exactly
      // 1000 is left unchanged.
      if( unchecked( ( uint )compressionMethod ) > 1000 )
      {
        // Values above 1000 designate the unsafe version of a method.
        compressionMethod -= 1000;
        useUnsafeCompressionMethodVersions = true;
      }

      compressionLevel = zipItemLocalHeader.CompressionLevel;
      encryptionMethod = zipItemLocalHeader.EncryptionMethod;
      encryptionPassword = zipItemLocalHeader.EncryptionPassword;


      //If the specified method is unsupported or the dataset is too small to benefit from compression, revert to an uncompressed store
      CompressionMethod effectiveMethod = compressionMethod;
      CompressionLevel  effectiveLevel = compressionLevel;
      // WillUseCompression works on copies, so the requested method survives when
      // AllowUncompressedData is true. Otherwise the item is forced to Stored with NoCompression.
      if( !CompressedStream.WillUseCompression( ref effectiveMethod, ref effectiveLevel ) )
      {
        // Unless uncompressed data is allowed, force storage.

        if( !m_allowUncompressedData )
        {
          compressionMethod = CompressionMethod.Stored;
          compressionLevel = CompressionLevel.NoCompression;
        }
      }


      //Verify the current local header's filename is not null or empty
      if( String.IsNullOrEmpty( zipItemLocalHeader.FileName ) )
        throw new ArgumentNullException( "FileName can't be null or empty." );

      currentZipItemLocalHeader = zipItemLocalHeader;
      currentItemInfo = new ReaderWriterItemInfo( zipItemLocalHeader );
      // Every item gets the Zip64 extra field when the writer allows Zip64, whatever its size.
      currentItemInfo.HasZip64ExtraHeader = m_allowZip64;
      currentItemInfo.LanguageEncoding = ( m_textEncoding == TextEncoding.Unicode );
      currentItemInfo.FileComment = zipItemLocalHeader.Comment;
      currentItemInfo.IsFolder = zipItemLocalHeader.IsFolder;
      currentItemInfo.LastModifiedDateTime = zipItemLocalHeader.LastWriteDateTime;
      // Writer-wide text settings are copied here, so later changes affect only items whose header
      // is supplied afterwards.
      currentItemInfo.UseLocalMachineOEMCodePageForFilenames = m_useLocalMachineOEMCodePageForFilenames;
      currentItemInfo.UnknownCharacterFallbackConversion = m_unknownCharacterFallbackConversion;

      // Stored sizes are known upfront from the header's UncompressedSize, with null meaning 0.
      // WriteItemDataDescriptor later overwrites both with measured values.
      if( compressionMethod == CompressionMethod.Stored )
      {
        ulong storedSize;

        currentItemInfo.CompressedSizeUnsigned = storedSize = ( ulong ) ( zipItemLocalHeader.UncompressedSize ?? 0 );
        // For the encryption overhead below with AES strength 256: 256 / 16 = 16 salt bytes, plus
        // 2 verifier bytes, plus the authentication code. Any other method adds the ZCrypt header
        // length.
        currentItemInfo.UncompressedSizeUnsigned = storedSize;

        // The compressed size counts the encryption header (and the AES authentication code) written with the data.
        if( ( zipItemLocalHeader.UncompressedSize != null ) && !String.IsNullOrEmpty( encryptionPassword ) )
          currentItemInfo.CompressedSizeUnsigned += ( encryptionMethod == EncryptionMethod.WinZipAes ) ? ( ulong )( currentItemInfo.EncryptionStrength / 16 + 2 + AesEncryptionStream.AuthenticationCodeLength ) : ZCryptStream.HeaderLength;

        // The caller's header object is modified, so its UncompressedSize is null after this, also
        // if the same header is passed again.
        zipItemLocalHeader.UncompressedSize = null;
      }

      compressedSize = 0;
      uncompressedSize = 0;
      currentItemInfo.CompressionLevel = compressionLevel;

      // Encrypted depends only on a non-empty password, while EncryptionMethod is copied even
      // without one.
      if( !String.IsNullOrEmpty( encryptionPassword ) )
      {
        currentItemInfo.Encrypted = true;
      }
      currentItemInfo.EncryptionMethod = encryptionMethod;

      currentItemInfo.UseUnsafeCompressionMethodVersions = useUnsafeCompressionMethodVersions;

      switch( compressionMethod )
      {
        case CompressionMethod.BWT:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.BWT;
          break;

        case CompressionMethod.BZip2:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.BZip2;
          break;

        case CompressionMethod.Deflated:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated;
          break;

        case CompressionMethod.Deflated64:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated64;
          break;

        case CompressionMethod.LZMA:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.LZMA;
          // Only LZMA items are flagged as ending with an end-of-stream marker.
          currentItemInfo.UsesLZMAEndOfStreamMarker = true;
          break;

        case CompressionMethod.PPMd:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.PPMd;
          break;

        case CompressionMethod.Stored:
          currentItemInfo.CompressionMethod = ZipCompressionMethod.Stored;
          break;

        default:
          // Enum.GetName returns null for an undefined value, so the number is shown instead.
          string compressionMethodString = Enum.GetName( typeof( CompressionMethod ), compressionMethod );
          throw new ZipWriterException( String.Format( "Compression method '{0}' is not supported by '{1}'", ( compressionMethodString == null ) ? compressionMethod.ToString() : compressionMethodString, this.GetType() ) );
      }
    }

    /// <summary>
    /// Gets a Stream-like object which can be used to write the data of the current item directly.
    /// </summary>
    /// <returns>Stream</returns>
    public Stream GetItemDataStream()
    {
      return new ItemDataStreamWriter( this );
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="itemData">A Stream containing the data to store in the Zip file.</param>
    public long WriteItemData( Stream itemData )
    {
      return this.WriteItemData( itemData, 8192 );
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="itemData">A Stream containing the data to store in the Zip file.</param>
    /// <param name="bufferSize">Size of the buffer used to copy the item data.</param>
    public long WriteItemData( Stream itemData, int bufferSize )
    {
      byte[] buffer = new byte[ bufferSize ];
      return this.WriteItemData( itemData, buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="itemData">A Stream containing the data to store in the Zip file.</param>
    /// <param name="buffer">A byte[] buffer used to copy the item data. The buffer length will be used for the copy.</param>
    public long WriteItemData( Stream itemData, byte[] buffer )
    {
      // A null buffer falls back to an 8192-byte buffer.
      if( buffer == null )
        return this.WriteItemData( itemData );

      return this.WriteItemData( itemData, buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="itemData">A Stream containing the data to store in the Zip file.</param>
    /// <param name="buffer">A byte[] buffer used to copy the item data.</param>
    /// <param name="offset">The byte offset in buffer at which to begin copying. </param>
    /// <param name="count">The number of bytes to copy.</param>
    public long WriteItemData( Stream itemData, byte[] buffer, int offset, int count )
    {
      int bytesRead;
      long totalBytesRead = 0;

      // Returns bytes read from the source, not bytes written to the archive. The checked addition
      // throws past long.MaxValue.
      while( ( bytesRead = itemData.Read( buffer, offset, count ) ) > 0 )
      {
        this.WriteItemData( buffer, offset, bytesRead );
        totalBytesRead = checked( totalBytesRead + bytesRead );
      }

      return totalBytesRead;
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="itemData">A byte[] buffer containing the data of the current item.</param>
    public void WriteItemData( byte[] itemData )
    {
      this.WriteItemData( itemData, 0, itemData.Length );
    }

    /// <summary>
    /// Writes the data of the current item.
    /// </summary>
    /// <param name="buffer">A byte[] buffer containing the data of the current item.</param>
    /// <param name="offset">The byte offset in buffer at which to begin.</param>
    /// <param name="count">The number of bytes to be written.</param>
    public void WriteItemData( byte[] buffer, int offset, int count )
    {
      // A null buffer or a count of zero or less is ignored. An item that only ever receives such
      // calls stays in WRITE_LOCAL_HEADER and is later written as an empty Stored entry.
      if( ( buffer == null ) || ( count <= 0 ) )
        return;

      if( m_currentItemInfo.IsFolder == true )
        throw new ZipWriterException( "A folder item cannot have any data." );

      // The local header and the stream chain are created on the first non-empty write. That is
      // why WriteItemLocalHeader writes nothing for a new item.
      if( m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER )
      {
        this.PrepareWriteDataState();
        this.InitializeZipWriter( m_currentItemInfo );
      }

      if( m_zipWriterState != ZipWriterState.WRITE_DATA )
        throw new InvalidOperationException( "You must call WriteItemLocalHeader() before calling WriteItemData()." );

      // Once a thread manager exists, bytes are copied to the output unchanged, with no
      // compression, CRC, size count or progress event. MultiThreadItem's own chain does that
      // work, and Complete supplies the uncompressed size.
      if( m_multiThreadManager == null )
      {
        m_uncompressedSize = checked( m_uncompressedSize + unchecked( ( uint )count ) );
        m_zipWriterStream.Write( buffer, offset, count );
        // Reports the current item's cumulative uncompressed bytes.
        this.OnByteProgression( ( long )m_uncompressedSize );
      }
      else
      {
        m_innerStream.Write( buffer, offset, count );
      }
    }


    private void PrepareWriteDataState()
    {
      // The output is flushed before its Position is recorded as the header offset.
      m_innerStream.Flush();

      m_currentItemInfo.LocalHeaderOffset = m_innerStream.Position;

      try
      {
        System.IO.MemoryStream memoryStream = ( System.IO.MemoryStream ) m_headerWriter.BaseStream;
        long startPosition = memoryStream.Position;
        m_currentItemInfo.WriteLocalHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
        byte[] headerBuffer = memoryStream.GetBuffer();
        int headerSize = checked( ( int ) ( memoryStream.Position - startPosition ) );
        m_innerStream.Write( headerBuffer, 0, headerSize );
      }
      finally
      {
        // reset the writer to overwrite the header next time
        m_headerWriter.BaseStream.Position = 0;
      }

      this.AddItem( m_currentItemInfo );

      //cache transient variables to use in next WriteItemLocalHeader call
      m_streamPositionBeforeCompression = m_innerStream.Position;
      m_zipWriterState = ZipWriterState.WRITE_DATA;
    }

    /// <summary>
    /// Writes the central directory and closes the Zip file.
    /// </summary>
    public void CloseZipFile()
    {
      this.CloseZipFile( null );
    }

    /// <summary>
    /// Writes the central directory and closes the Zip file.
    /// </summary>
    /// <param name="endHeader">The ZipEndHeader that contains addiitonal information writen at the end of the Zip file.</param>
    public void CloseZipFile( ZipEndHeader endHeader )
    {
      // Repeated calls, including the one from Dispose, do nothing once closed.
      if( m_zipFileClosed == true )
        return;

      if( endHeader == null )
        endHeader = new ZipEndHeader();

      // Pending queued items are handed over before the last item is finalized and the central
      // directory is written.
      if( m_multiThreadManager != null )
        m_multiThreadManager.ProcessItems( true );

      this.WriteItemLocalHeader( null );

      m_zipWriterState = ZipWriterState.WRITE_CENTRAL_DIRECTORY;

      this.WriteCentralHeader();

      // The Zip64 end record and its locator precede the classic end record, as the format
      // requires. They are written whenever Zip64 is allowed, even for small archives.
      if( m_allowZip64 == true )
      {
        ulong zip64EndHeaderOffset = this.WriteZip64EndHeader();
        this.WriteZip64EndHeaderLocator( zip64EndHeaderOffset );
      }

      this.WriteZipEndHeader( endHeader );
      // Flushes but never closes the output; Dispose closes it only with AllowOutputStreamClosure.
      this.CloseInnerStreams();

      m_itemInfoList.Clear();

      if( m_multiThreadManager != null )
      {
        m_multiThreadManager.Dispose();
        m_multiThreadManager = null;
      }

      // Set only after every step succeeded, so if one throws, a later call runs the sequence
      // again.
      m_zipFileClosed = true;
    }

    #region Multi-Threading support

    private int m_numThreads;
    private int m_memoryPerThread;
    private MultiThreadManager m_multiThreadManager;
  
    /// <summary>
    /// Specifies the number of simultaneous threads to be used internally to record items. The default value is 0.
    /// </summary>
    /// <remarks>
    ///   The greater the value the more threads will be used internally to process/record items concurrently.
    ///   It is recommended that you leave this property to the default value.
    /// </remarks>
    public int NumThreads
    {
      get { return m_numThreads; }
      set
      {
        // Stores the adjusted value, so the getter can return something other than what was
        // assigned.
        m_numThreads = MultiThreadManager.ComputeEffectiveNumThreads( value );
      }
    }

    /// <summary>
    /// Specifies the number of Megabytes each thread will need while processing. The default value is 0.
    /// </summary>
    /// <remarks>
    ///   Greater values will speed up processing. It is recommended that you leave this property to the default value.
    /// </remarks>
    public int MemoryPerThread
    {
      get { return m_memoryPerThread; }
      set
      {
        // Adjusted the same way as NumThreads.
        m_memoryPerThread = MultiThreadManager.ComputeEffectiveMemoryPerThread( value );
      }
    }

    /// <summary>
    /// Queues an item whose data will be provided and compressed in a background thread.
    /// </summary>
    /// <param name="zipItemLocalHeader">The header of the item to add.</param>
    /// <param name="zipItemDataProvider">The callback that provides the item's data.</param>
    public void QueueItem( ZipItemLocalHeader zipItemLocalHeader, ZipItemDataProvider zipItemDataProvider )
    {
      this.QueueItem( zipItemLocalHeader, null, zipItemDataProvider );
    }

    /// <summary>
    /// Queues an item whose data will be provided and compressed in a background thread.
    /// </summary>
    /// <param name="zipItemLocalHeader">The header of the item to add.</param>
    /// <param name="userData">User data passed to the callback.</param>
    /// <param name="zipItemDataProvider">The callback that provides the item's data.</param>
    public void QueueItem( ZipItemLocalHeader zipItemLocalHeader, object userData, ZipItemDataProvider zipItemDataProvider )
    {
      // Created on the first queued item with the current NumThreads and MemoryPerThread, so later
      // changes don't reach it. While it exists, WriteItemData and WriteItemDataDescriptor take
      // their thread-manager branches for every item.
      if( m_multiThreadManager == null )
      {
        m_multiThreadManager = new MultiThreadManager( m_numThreads, m_memoryPerThread );
        m_multiThreadManager.Start();
      }

      MultiThreadItem item = new MultiThreadItem( this, zipItemLocalHeader, userData, zipItemDataProvider );
      m_multiThreadManager.QueueItem( item );
      m_multiThreadManager.ProcessItems( false );
    }

    /// <summary>
    /// Holds its own per-item state so queued items leave the writer's fields alone, except where
    /// Setup and OpenPhysicalDestination wire them in.
    /// </summary>
    internal class MultiThreadItem : IMultiThreadItem, IMultiThreadWriteItemData
    {
      #region private fields

      private ZipWriter m_zipWriter;
      private ZipItemLocalHeader m_zipItemLocalHeader;
      private ZipItemDataProvider m_zipItemDataProvider;
      private object m_userData;
      private Exception m_exception;

      private ZipItemLocalHeader m_currentZipItemLocalHeader;
      private CompressionMethod m_compressionMethod;
      private CompressionLevel m_compressionLevel;
      private EncryptionMethod m_encryptionMethod;
      private string m_encryptionPassword;
      private ReaderWriterItemInfo m_currentItemInfo;

      private ulong m_compressedSize;
      private ulong m_uncompressedSize;

      private CompressedStream m_compressedStream;
      private ChecksumStream m_checksumStream;
      private Stream m_zipWriterStream;

      #endregion

      #region Constructor

      public MultiThreadItem( ZipWriter zipWriter, ZipItemLocalHeader zipItemLocalHeader, object userData, ZipItemDataProvider zipItemDataProvider )
      {
        m_zipWriter = zipWriter;
        m_zipItemLocalHeader = zipItemLocalHeader;
        m_zipItemDataProvider = zipItemDataProvider;
        m_userData = userData;
      }

      #endregion

      #region IMultiThreadItem implementation

      public string DisplayName
      {
        get { return m_zipItemLocalHeader.FileName; }
      }

      public string SourceName
      {
        get { return m_zipItemLocalHeader.FileName + ":source"; }
      }

      public string DestinationName
      {
        get { return m_zipItemLocalHeader.FileName + ":destination"; }
      }

      public Exception Exception
      {
        get { return m_exception; }
        set { m_exception = value; }
      }

      /// <summary>
      /// Checks the header's raw method before the 1000 + n adjustment, so only plain Deflated or
      /// Deflated64 values qualify.
      /// </summary>
      public bool CanBeProcessed()
      {
        return (
          ( m_zipItemLocalHeader.CompressionMethod == CompressionMethod.Deflated ) ||
          ( m_zipItemLocalHeader.CompressionMethod == CompressionMethod.Deflated64 ) );
      }

      public void Setup( Stream outputStream )
      {
        m_zipWriter.PrepareCompressionParameters( m_zipItemLocalHeader, out m_currentZipItemLocalHeader, out m_compressionMethod, out m_compressionLevel, out m_encryptionMethod, out m_encryptionPassword, out m_currentItemInfo, out m_compressedSize, out m_uncompressedSize );
        // Without a thread's buffer (sequential mode), the item is written straight into the zip file.
        Stream destination = ( outputStream == null ) ? this.OpenPhysicalDestination() : outputStream;
        m_zipWriter.InitializeZipWriter( m_currentItemInfo, destination, m_compressionMethod, m_compressionLevel, m_encryptionPassword, out m_compressedStream, out m_checksumStream, out m_zipWriterStream );

        // OpenPhysicalDestination copied this item's streams into the writer before
        // InitializeZipWriter created them, so the writer's checksum stream is set again here.
        // WriteItemDataDescriptor reads the CRC from it.
        if( outputStream == null )
          m_zipWriter.m_checksumStream = m_checksumStream;
      }

      /// <summary>
      /// Calls the provider until it returns true; the provider writes through this item's
      /// WriteItemData overloads. Exceptions are returned rather than thrown, and Complete wraps
      /// them.
      /// </summary>
      public void Process( out Exception exception )
      {
        exception = null;

        try
        {
          do
          {
          } while( m_zipItemDataProvider( m_zipWriter, m_zipItemLocalHeader, m_userData, this ) == false );

          // Closing flushes the remaining compressed bytes, while TransientStream at the bottom
          // keeps the destination open.
          m_zipWriterStream.Close();
          m_zipWriterStream = null;
        }
        catch( Exception ex )
        {
          exception = ex;
        }
      }

      #endregion

      #region IMultiThreadWriteItemData implemenation

      /// <summary>
      /// Unlike ZipWriter.WriteItemData, this has no null or zero-count check and raises no
      /// progress event.
      /// </summary>
      public void WriteItemData( byte[] buffer, int offset, int count )
      {
        m_uncompressedSize = checked( m_uncompressedSize + unchecked( ( uint )count ) );
        m_zipWriterStream.Write( buffer, offset, count );
      }

      public long WriteItemData( Stream itemData )
      {
        return this.WriteItemData( itemData, 8192 );
      }

      public long WriteItemData( Stream itemData, int bufferSize )
      {
        byte[] buffer = new byte[ bufferSize ];
        return this.WriteItemData( itemData, buffer, 0, buffer.Length );
      }

      public long WriteItemData( Stream itemData, byte[] buffer )
      {
        if( buffer == null )
          return this.WriteItemData( itemData );

        return this.WriteItemData( itemData, buffer, 0, buffer.Length );
      }

      public long WriteItemData( Stream itemData, byte[] buffer, int offset, int count )
      {
        int bytesRead;
        long totalBytesRead = 0;

        while( ( bytesRead = itemData.Read( buffer, offset, count ) ) > 0 )
        {
          this.WriteItemData( buffer, offset, bytesRead );
          totalBytesRead = checked( totalBytesRead + bytesRead );
        }

        return totalBytesRead;
      }

      public void WriteItemData( byte[] itemData )
      {
        this.WriteItemData( itemData, 0, itemData.Length );
      }

      #endregion

      #region Complete method

      public void Complete( Exception exception )
      {
        if( exception != null )
          throw new ZipWriterException( "An exception was thrown in a background thread. See the InnerException(s) for details", exception );

        // Must be copied before finalizing, since WriteItemDataDescriptor stores
        // m_uncompressedSize in the descriptor.
        m_zipWriter.m_uncompressedSize = m_uncompressedSize;
        m_zipWriter.WriteItemLocalHeader( null );
      }

      /// <summary>
      /// Order matters. WriteItemLocalHeader finalizes the previous item and loads this item's
      /// settings into the writer. PrepareWriteDataState then writes the local header and enters
      /// WRITE_DATA. No chain is built on the writer here; Setup builds this item's chain on top of
      /// the returned stream.
      /// </summary>
      public System.IO.Stream OpenPhysicalDestination()
      {
        m_zipWriter.WriteItemLocalHeader( m_zipItemLocalHeader );
        m_zipWriter.PrepareWriteDataState();

        // When reached from Setup, this item's streams are not built yet. These copies are null
        // until Setup assigns the checksum stream afterwards.
        m_zipWriter.m_compressedStream = m_compressedStream;
        m_zipWriter.m_checksumStream = m_checksumStream;
        m_zipWriter.m_zipWriterStream = m_zipWriterStream;

        return m_zipWriter.GetItemDataStream();
      }

      #endregion
    }
    #endregion


    #region internal methods

    internal void CloseInnerStreams()
    {
      try
      {
        if( m_zipWriterStream != null )
          m_zipWriterStream.Close();
      }
      catch
      {
      }
      m_zipWriterStream = null;
      m_compressedStream = null;
      m_checksumStream = null;

      // The underlying stream is only flushed, since it may still be
      // needed by the caller once the archive has been written.
      if( m_innerStream != null )
        m_innerStream.Flush();
    }

    internal void InitializeZipWriter( ReaderWriterItemInfo itemInfo )
    {
      this.InitializeZipWriter( itemInfo, m_innerStream, m_compressionMethod, m_compressionLevel, m_encryptionPassword, out m_compressedStream, out m_checksumStream, out m_zipWriterStream );
    }

    /// <summary>
    /// The chain from outermost to innermost is checksum, compression, encryption, TransientStream,
    /// output. The CRC covers the bytes the caller writes, and encryption applies to compressed
    /// bytes.
    /// </summary>
    internal void InitializeZipWriter( ReaderWriterItemInfo itemInfo, Stream outputStream, CompressionMethod compressionMethod,
      CompressionLevel compressionLevel, string encryptionPassword, out CompressedStream compressedStream, out ChecksumStream checksumStream, out Stream zipWriterStream )
    {
      // The item stream should always use a stream that will not close the underlying stream,
      // because we do NOT want the underlying stream to be closed when the ItemData stream is closed.
      Stream itemStream = new TransientStream( outputStream );

      // Cascade the new encrypting streams if required
      if( !String.IsNullOrEmpty( encryptionPassword ) )
      {
        switch( itemInfo.EncryptionMethod )
        {
          case EncryptionMethod.Compatible:
            ushort msdos_time, msdos_date;
            Xceed.Utils.Dates.Dates.ToDosDateTime( itemInfo.LastModifiedDateTime, out msdos_date, out msdos_time );
            itemStream = new ZCryptStream( itemStream, encryptionPassword, m_defaultPasswordTextEncoding, msdos_time, true, true );
            break;

          case EncryptionMethod.WinZipAes:
            itemStream = new AesEncryptionStream( itemStream, m_aesAlgorithmManager, m_rfc2898DeriveBytesManager, encryptionPassword, m_defaultPasswordTextEncoding, itemInfo.EncryptionStrength, true );
            break;

          default:
            string encryptionMethodString = Enum.GetName( typeof( EncryptionMethod ), itemInfo.EncryptionMethod );
            throw new ZipWriterException( String.Format( "Encryption method '{0}' is not supported by '{1}'", ( encryptionMethodString == null ) ? itemInfo.EncryptionMethod.ToString() : encryptionMethodString, this.GetType() ) );
        }
      }

      //Now that we have layed down the underlying encryption stream, cascade a new compression stream on it
      if( compressionMethod == CompressionMethod.LZMA )
      {
        compressedStream = new CompressedStream( itemStream, CompressorFactory.CreateLzmaCompressor( compressionLevel, Xceed.Compression.LZMA.LZMAHeaderType.RawBytes ) );
      }
      else
      {
        compressedStream = new CompressedStream( itemStream, compressionMethod, compressionLevel );
      }

      //WinZip AES uses an HMAC to replace the CRC32 checksum, so we must skip that step
      if( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
      {
        // No CRC is computed, so WriteItemDataDescriptor leaves the item's Crc32 untouched.
        checksumStream = null;
        zipWriterStream = compressedStream;
      }
      else
      {
        // finally set the checksum stream
        checksumStream = new ChecksumStream( compressedStream, ChecksumType.CRC32 );
        zipWriterStream = checksumStream;
      }
    }

    internal void WriteItemDataDescriptor( ReaderWriterItemInfo itemInfo )
    {
      // Closing the chain flushes the last compressed and encrypted bytes to the output. It must
      // happen before Position is read below, or the compressed size would come out short. With a
      // thread manager, MultiThreadItem.Process closes the item's chain instead.
      if( m_multiThreadManager == null )
      {
        m_zipWriterStream.Close();
        m_zipWriterStream = null;
      }

      // Compressed size is everything written since the local header, including any encryption
      // header and AES authentication code. Example: the header ends at 1000 and the position is
      // now 5200, giving 4200.
      m_compressedSize = unchecked( ( ulong )( m_innerStream.Position - m_streamPositionBeforeCompression ) );
      itemInfo.CompressedSizeUnsigned = m_compressedSize;
      itemInfo.UncompressedSizeUnsigned = m_uncompressedSize;
      if( m_checksumStream != null )
        itemInfo.Crc32 = unchecked( ( uint )m_checksumStream.Checksum );

      m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;

      // 0xFFFFFFFF itself already needs Zip64, since the format reserves that value in 32-bit
      // fields to mean the real value is in the Zip64 extra field. The item's data is already in
      // the output when this throws.
      if( !m_allowZip64 &&
        ( ( itemInfo.CompressedSizeUnsigned >= 0xFFFFFFFF )
        || ( itemInfo.UncompressedSizeUnsigned >= 0xFFFFFFFF )
        || ( itemInfo.LocalHeaderOffsetUnsigned >= 0xFFFFFFFF ) ) )
        throw new ZipWriterException( string.Format( "The current item requires the Zip64 format extensions but they have been disabled. C:{0:X8}, U:{1:X8}, O:{2:X8}", itemInfo.CompressedSizeUnsigned, itemInfo.UncompressedSizeUnsigned, itemInfo.LocalHeaderOffsetUnsigned ) );

      // the data descriptor contains 4 or 8-byte parameter values depending on whether
      // zip64 support is used
      byte[] descriptorHeader = itemInfo.WriteDescriptorHeader();
      m_innerStream.Write( descriptorHeader, 0, descriptorHeader.Length );
    }

    internal void WriteCentralHeader()
    {
      // The offset is taken before the first entry is written, and the Zip64 check runs before
      // anything is written.
      m_centralDirectoryOffset = ( ulong )m_innerStream.Position;
      m_centralDirectorySize = 0;

      if( !m_allowZip64 && m_centralDirectoryOffset >= 0xFFFFFFFF )
        throw new ZipWriterException( string.Format( "The archive's central directory location requires the Zip64 format extensions but they have been disabled. O:{0:X8}", m_centralDirectoryOffset ) );

      foreach( ReaderWriterItemInfo itemInfo in m_itemInfoList )
      {
        try
        {
          System.IO.MemoryStream memoryStream = ( System.IO.MemoryStream ) m_headerWriter.BaseStream;
          long startPosition = memoryStream.Position;
          itemInfo.WriteCentralHeader( m_headerWriter, m_textData, ReaderWriterItemInfo.AvailableExtraHeaders );
          byte[] headerBuffer = memoryStream.GetBuffer();
          int headerSize = checked( ( int ) ( memoryStream.Position - startPosition ) );
          m_innerStream.Write( headerBuffer, 0, headerSize );
          // The size is the sum of entry bytes actually written.
          m_centralDirectorySize = checked( m_centralDirectorySize + unchecked( ( ulong )headerSize ) );
        }
        catch( Exception ex )
        {
          throw new ZipWriterException( "Error while writing central header.", ex );
        }
        finally
        {
          // reset the writer to overwrite the header next time
          m_headerWriter.BaseStream.Position = 0;
        }
      }

      if( !m_allowZip64 && m_centralDirectorySize >= 0xFFFFFFFF )
        throw new ZipWriterException( string.Format( "The archive's central directory size requires the Zip64 format extensions but they have been disabled. S:{0:X8}", m_centralDirectorySize ) );
    }

    internal void WriteZip64EndHeaderLocator( ulong zip64EndHeaderOffset )
    {
      byte[] buffer = null;

      using( MemoryStream ms = new MemoryStream() )
      {
        BinaryWriter writer = new BinaryWriter( ms );
        try
        {
          writer.Write( ZipEndHeader.Zip64LocatorSignature ); // zip64 end of central directory locator signature
          writer.Write( ( UInt32 )0 ); // disk number containing the start of the entry

          writer.Write( zip64EndHeaderOffset );
          writer.Write( ( UInt32 )1 ); // this field shall always be set to 1
        }
        finally
        {
          writer.Close();
        }

        buffer = ms.ToArray();
      }

      m_innerStream.Write( buffer, 0, buffer.Length );
    }

    internal ulong WriteZip64EndHeader()
    {
      byte[] buffer = null;

      ulong zip64EndHeaderOffset = 0;

      using( MemoryStream ms = new MemoryStream() )
      {
        BinaryWriter writer = new BinaryWriter( ms );
        try
        {
          // The offset of this record, taken before it is written, is returned for the locator.
          zip64EndHeaderOffset = checked( ( ulong )m_innerStream.Position );

          writer.Write( ZipEndHeader.Zip64Signature ); // zip64 end of central directory record signature
          // 44 counts the fields after this size field: 2 + 2 + 4 + 4 + 8 + 8 + 8 + 8.
          writer.Write( ( ulong )44 ); // The size of the ZIP64 end of central directory record

          // Version made by and version needed are both 45 (4.5), the first version with Zip64.
          writer.Write( ( UInt16 )45 );
          writer.Write( ( UInt16 )45 );

          // Single-disk archive, so this disk and the disk holding the central directory are both
          // 0.
          writer.Write( ( UInt32 )0 );
          writer.Write( ( UInt32 )0 );

          // Entries on this disk and total entries are equal because only one disk is written.
          writer.Write( checked( ( ulong )m_itemInfoList.Count ) );
          writer.Write( checked( ( ulong )m_itemInfoList.Count ) );

          writer.Write( m_centralDirectorySize );
          writer.Write( m_centralDirectoryOffset );
        }
        finally
        {
          writer.Close();
        }

        buffer = ms.ToArray();
      }

      m_innerStream.Write( buffer, 0, buffer.Length );

      return zip64EndHeaderOffset;
    }

    internal void WriteZipEndHeader( ZipEndHeader endHeader )
    {      
      byte[] buffer = null;

      using( MemoryStream ms = new MemoryStream() )
      {
        BinaryWriter writer = new BinaryWriter( ms );
        try
        {
          writer.Write( ZipEndHeader.Signature ); // end of central directory signature
          writer.Write( ( UInt16 )0 ); // number of this disk
          writer.Write( ( UInt16 )0 ); // number of the disk with the start of the central directory

          // Without Zip64, AddItem and WriteCentralHeader already rejected counts, sizes and
          // offsets that do not fit these fields.
          writer.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) ); // entries on this disk
          writer.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) ); // total number of entries

          writer.Write( ItemHeader.SafeUInt32( m_centralDirectorySize ) );
          writer.Write( ItemHeader.SafeUInt32( m_centralDirectoryOffset ) );

          writer.Write( endHeader.m_zipCommentLength );

          if( endHeader.m_zipCommentLength > 0 )
          {
            // encode it in Ansi
            System.Text.Encoding ansiEncoding = Encoding.Default;
            writer.Write( ansiEncoding.GetBytes( endHeader.m_zipComment ) );
          }
        }
        finally
        {
          writer.Close();
        }

        buffer = ms.ToArray();
      }

      m_innerStream.Write( buffer, 0, buffer.Length );

      // prepare for reuse
      m_currentItemInfo = null;
    }

    internal void OnByteProgression( long totalProcessed )
    {
      if( this.ByteProgression != null )
      {
        ZipWriterByteProgressionEventArgs e
          = new ZipWriterByteProgressionEventArgs( m_currentZipItemLocalHeader, totalProcessed );

        this.ByteProgression( this, e );
      }
    }

    #endregion

    #region AddItem methods & properties

    private void AddItem( ReaderWriterItemInfo item )
    {
      m_itemInfoList.Add( item );

      // Checked after the add, when the header is already written. 0xFFFF is reserved in 16-bit
      // counts, so without Zip64 at most 65534 items fit and the 65535th throws.
      if( !m_allowZip64 && ( m_itemInfoList.Count >= 0xFFFF ) )
        throw new ZipWriterException( string.Format( "The number of items in the archive requires the Zip64 format extensions but they have been disabled. C:{0:X8}", m_itemInfoList.Count ) );
    }
    #endregion
  }
}
