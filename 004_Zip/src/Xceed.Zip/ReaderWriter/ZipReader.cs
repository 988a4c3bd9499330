using System;
using System.IO;
using System.Text;
using Xceed.Compression;
using Xceed.Compression.LZMA;
using Xceed.Utils.Encryption;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Paths;
using Xceed.Utils.Streams;

namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// Reads an archive forward only, item by item: each local header and its data, then the central
  /// directory and end headers. A sliding window over the input lets the reader look ahead for
  /// signatures and seek back, even when the caller's stream cannot seek.
  /// </summary>
  public class ZipReader : IDisposable
  {
    ~ZipReader()
    {
      this.Dispose( false );
    }


    public ZipReader( Stream inputStream )
      : this( inputStream, false, string.Empty )
    {
    }


    public ZipReader( Stream inputStream, string decryptionPassword )
      : this( inputStream, false, decryptionPassword )
    {
    }


    public ZipReader( Stream inputStream, bool allowInputStreamClosure )
      : this( inputStream, allowInputStreamClosure, string.Empty )
    {
    }


    /// <summary>
    /// A non-seekable input is wrapped in a PositionedStream. The window is marked Transient only
    /// when the caller's own stream seeks. The caller's stream is closed on Dispose only when
    /// allowInputStreamClosure is true.
    /// </summary>
    public ZipReader( Stream inputStream, bool allowInputStreamClosure, string decryptionPassword )
    {
      if( inputStream == null )
        throw new ArgumentNullException( "inputStream" );

      Licenser.VerifyLicense();

      bool isLocalFileStream = true;

      this.m_originalInputStream = inputStream;
      this.m_closeInputStream = allowInputStreamClosure;

      if( inputStream.CanSeek == false )
      {
        inputStream = new PositionedStream( inputStream ) { Transient = true };
        isLocalFileStream = false;
      }

      this.m_slidingWindowStream = new SlidingWindowStream( inputStream );
      this.m_slidingWindowStream.Transient = isLocalFileStream;
      this.m_ignoredExtraHeaders = ExtraHeaders.None;
      this.m_defaultExtraHeaders = new ExtraHeaderList( ReaderWriterItemInfo.AvailableExtraHeaders );
      // Anchor at the first byte of input. LocalHeaderOffset and the end header offsets are
      // measured from it.
      this.m_innerStreamPosition = this.m_slidingWindowStream.AddRelativePosition( 0 );
      this.m_binaryReader = new BinaryReader( this.m_slidingWindowStream );
      this.m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
      this.m_encryptionPassword = decryptionPassword;
      this.m_rfc2898DeriveBytesManager = new Rfc2898DeriveBytesManager();
    }


    public event EventHandler<ZipReaderByteProgressionEventArgs> ByteProgression;
    public event EventHandler<ZipReaderInvalidPasswordEventArgs> InvalidPassword;

    public void Dispose()
    {
      this.Dispose( true );
      GC.SuppressFinalize( this );
    }


    /// <summary>
    /// Closes from the outermost stream inward: reader, checksum, decompressor, window, then the
    /// caller's stream if allowed. The finalizer path only drops references. A second call does
    /// nothing because the window field is null by then.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      if( this.m_slidingWindowStream != null )
      {
        if( explicitDispose == true )
        {
          try
          {
            if( this.m_readerStream != null )
              this.m_readerStream.Close();
          }
          catch
          {
            // we do not allow any exceptions collected while closing streams to be visible outside the zip reader.
          }

          try
          {
            if( this.m_checksumStream != null )
              this.m_checksumStream.Close();
          }
          catch
          {
            // we do not allow any exceptions collected while closing streams to be visible outside the zip reader.
          }

          try
          {
            if( this.m_compressedStream != null )
              this.m_compressedStream.Close();
          }
          catch
          {
            // we do not allow any exceptions collected while closing streams to be visible outside the zip reader.
          }

          try
          {
            if( this.m_slidingWindowStream != null )
              this.m_slidingWindowStream.Close();
          }
          catch
          {
            // we do not allow any exceptions collected while closing streams to be visible outside the zip reader.
          }

          if( this.m_closeInputStream == true )
          {
            try
            {
              this.m_originalInputStream.Close();
            }
            catch
            {
              // we do not allow any exceptions collected while closing streams to be visible outside the zip reader.
            }
          }
        }

        this.m_readerStream = null;
        this.m_checksumStream = null;
        this.m_compressedStream = null;
        this.m_encryptionPassword = null;
        this.m_currentZipItemLocalHeader = null;
        this.m_currentItemInfo = null;
        this.m_slidingWindowStream = null;
      }
    }


    public Stream InputStream
    {
      get
      {
        return this.m_originalInputStream;
      }
    }


    public bool AllowInputStreamClosure
    {
      get
      {
        return this.m_closeInputStream;
      }
      set
      {
        this.m_closeInputStream = value;
      }
    }

    public string EncryptionPassword
    {
      get
      {
        return this.m_encryptionPassword;
      }
      set
      {
        this.m_encryptionPassword = value;
      }
    }

    public IAesAlgorithmManager AesAlgorithmManager
    {
      get
      {
        return this.m_aesAlgorithmManager;
      }
      set
      {
        this.m_aesAlgorithmManager = value;
      }
    }

    public ExtraHeaders IgnoredExtraHeaders
    {
      get
      {
        return this.m_ignoredExtraHeaders;
      }
      set
      {
        // A set flag removes the matching parser from the default list, and a cleared flag puts it
        // back if it is missing. Setting the same flags twice never adds duplicates.
        if( value != this.m_ignoredExtraHeaders )
        {
          int index;

          // Unicode extra header
          index = this.m_defaultExtraHeaders.FindIndex( 0x554E );

          if( ( value & ExtraHeaders.Unicode ) != 0 )
          {
            if( index >= 0 )
              this.m_defaultExtraHeaders.RemoveAt( index );
          }
          else if( index < 0 )
            this.m_defaultExtraHeaders.Add( new UnicodeExtraHeader() );

          // UTF-8 filename extra header
          index = this.m_defaultExtraHeaders.FindIndex( 0x7075 );

          if( ( value & ExtraHeaders.UTF8Filename ) != 0 )
          {
            if( index >= 0 )
              this.m_defaultExtraHeaders.RemoveAt( index );
          }
          else if( index < 0 )
            this.m_defaultExtraHeaders.Add( new UTF8FilenameExtraHeader() );

          // UTF-8 comment extra header
          index = this.m_defaultExtraHeaders.FindIndex( UTF8CommentExtraHeader.UTF8CommentSignature );

          if( ( value & ExtraHeaders.UTF8Comment ) != 0 )
          {
            if( index >= 0 )
              this.m_defaultExtraHeaders.RemoveAt( index );
          }
          else if( index < 0 )
            this.m_defaultExtraHeaders.Add( new UTF8CommentExtraHeader() );

          this.m_ignoredExtraHeaders = value;
        }
      }
    }


    public bool UseUnsafeCompressionMethodVersions
    {
      get
      {
        return this.m_useUnsafeCompressionMethodVersions;
      }
      set
      {
        this.m_useUnsafeCompressionMethodVersions = value;
      }
    }

    public Encoding DefaultPasswordTextEncoding
    {
      get
      {
        return this.m_defaultPasswordTextEncoding;
      }
      set
      {
        this.m_defaultPasswordTextEncoding = value;
      }
    }

    public ZipItemLocalHeader ReadItemLocalHeader()
    {
      return this.ReadItemLocalHeader( null );
    }


    /// <summary>
    /// Returns the next file item and skips folder items. Returns null once a central, Zip64 or end
    /// signature is reached, leaving the state set for ReadEndHeader. A header object that is
    /// passed in is reinitialized and returned instead of a new one.
    /// </summary>
    public ZipItemLocalHeader ReadItemLocalHeader( ZipItemLocalHeader itemLocalHeader )
    {
      //When the itemLocalHeader is not provided, a new one will be created.
      //While the localHeader is not for a file, we have to continue the reading to find the next file in the zip.
      //While reading a directory, we need to check if the zip does not contain the datadescriptor header.
      do
      {
        // A fresh signature is read only at the start or after a folder. In READ_LOCAL_HEADER the
        // search after the previous item's data has already consumed the local signature.
        if( this.m_zipReaderState == ZipReaderState.INTIALIZE_ZIP_READER || this.m_currentZipItemLocalHeader.IsFolder )
        {
          switch( this.ReadSignature() )
          {
            case ZipSignatureType.CentralHeader:
              this.m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
              this.CentralHeaderReached();
              return null;

            case ZipSignatureType.Zip64EndHeader:
              this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
              return null;

            case ZipSignatureType.Zip64EndHeaderLocator:
              this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
              return null;

            case ZipSignatureType.EndHeader:
              this.m_zipReaderState = ZipReaderState.READ_ENDHEADER;
              return null;

            case ZipSignatureType.LocalHeader:
              this.m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
              break;
            default:
              throw new InvalidZipStructureException( "Unable to find file LocalHeader or CentralDirectory signature of zip file." );
          }
        }
        else if( this.m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER
              || this.m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER
              || this.m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR
              || this.m_zipReaderState == ZipReaderState.READ_ENDHEADER )
        {
          // Once past the items, every further call returns null without reading.
          this.CentralHeaderReached();
          return null;
        }

        ExtraHeaderList extraHeaders = null;

        // If no items has been read we have to create a new ItemInfo.
        this.m_currentItemInfo = new ReaderWriterItemInfo( extraHeaders );

        //
        // Local Header 
        //
        this.DoReadItemLocalHeader( this.m_currentItemInfo );

        // Initialize the itemLocalHeader.
        if( itemLocalHeader == null )
          itemLocalHeader = new ZipItemLocalHeader( this.m_currentItemInfo );
        else
          itemLocalHeader.Initialize( this.m_currentItemInfo );

        // Store it for later use.
        this.m_currentZipItemLocalHeader = itemLocalHeader;
        // If InvalidPassword supplies a new password while the data streams are opened, this copy
        // is replaced by it.
        this.m_currentZipItemLocalHeader.EncryptionPassword = this.m_encryptionPassword;

        //
        // Initialize unzip and compress streams.
        //
        this.InitializeZipReader( this.m_currentItemInfo );

        //Data Descriptor Header 
        this.m_zipReaderState = ZipReaderState.READING_DATA;

        // Zip file do not store data descriptor for local header when it's a folder item.
        // If the current item is a folder, we need to check if we don't find a data descriptor using the signature.
        // If no signature is found then we need to continue looking for the next signature, it can be
        // a central header, so an error must be thrown, or it could be a local header, etc.
        if( this.m_currentZipItemLocalHeader.IsFolder )
        {
          ZipSignatureType signatureType;
          // Folders carry no data, so a descriptor may follow directly. The position is saved so
          // that any other signature can be rewound.
          object currentPosition = this.m_slidingWindowStream.AddRelativePosition();
          if( this.ReadSignature( out signatureType ) && ( signatureType == ZipSignatureType.DataDescriptor ) )
          {
            this.m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
            this.ReadItemDataDescriptorHeader( this.m_currentItemInfo );
            this.m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
          }
          else
          {
            // The four bytes belong to the next header. Rewinding lets the next loop pass read
            // them as a signature, which happens because IsFolder keeps the loop going.
            this.m_slidingWindowStream.SeekFromCurrentPosition( currentPosition );
          }
          this.m_slidingWindowStream.RemoveRelativePosition( currentPosition );
        }

      }
      while( this.m_currentZipItemLocalHeader.IsFolder == true );

      return this.m_currentZipItemLocalHeader;
    }


    public Stream GetItemDataStream()
    {
      return new ItemDataStreamReader( this );
    }

    #region ReadItemData methos group

    public long ReadItemData( Stream stream )
    {
      // The default copy buffer is 0x10000 = 65,536 bytes.
      return this.ReadItemData( stream, 0x10000 );
    }


    public long ReadItemData( Stream stream, int bufferSize )
    {
      byte[] buffer = new byte[bufferSize];
      return this.ReadItemData( stream, buffer, 0, buffer.Length );
    }


    public long ReadItemData( Stream stream, byte[] buffer )
    {
      return this.ReadItemData( stream, buffer, 0, buffer.Length );
    }


    /// <summary>
    /// Copies until ReadItemData returns 0. That final call also verifies and closes the item.
    /// Returns the total uncompressed bytes written.
    /// </summary>
    public long ReadItemData( Stream stream, byte[] buffer, int offset, int count )
    {
      int bytesRead;
      long totalBytesRead = 0;

      while( ( bytesRead = this.ReadItemData( buffer, offset, count ) ) > 0 )
      {
        stream.Write( buffer, offset, bytesRead );
        totalBytesRead += bytesRead;
      }

      return totalBytesRead;
    }


    public int ReadItemData( byte[] buffer )
    {
      return this.ReadItemData( buffer, 0, buffer.Length );
    }


    /// <summary>
    /// Returns 0 without reading in any state other than READING_DATA. A count of 0 returns 0
    /// without ending the item. The first 0 from the data stream ends the item: it checks the AES
    /// code, finds the next header, reads any descriptor and verifies the CRC. Later calls return 0
    /// until the next header is read.
    /// </summary>
    public int ReadItemData( byte[] buffer, int offset, int count )
    {
      int readBytes = 0;

      // If the provided count is 0, we return the count read, and does not throw an exception.
      if( count == 0 )
        return readBytes;

      if( this.m_zipReaderState == ZipReaderState.READING_DATA )
      {
        readBytes = this.m_readerStream.Read( buffer, offset, count );
        // Running uncompressed count, used for progress and reset to 0 once the item ends.
        this.m_uncompressedSize += readBytes;
        if( readBytes == 0 )
        {
          this.OnByteProgression();

          try
          {
            if( this.m_compressedStream != null )
            {
              int remainingOffset;
              //if the user want to read 0 bytes, it's panic time for the Compressed stream.
              //the LZMA Decompressor will seek to the end of the _dataStream, but because of its bufferization
              //the end may be way pas the real end of the stream, so be prepared for a buffer overload.
              //This will reset the compressed stream to the end of where the uncompressed data was.

              try
              {
                // Moving by RemainingOffset places the window right after the compressed data, so
                // the header search starts there. If the window no longer holds those bytes, the
                // seek throws.
                remainingOffset = this.m_compressedStream.RemainingOffset;
                this.m_slidingWindowStream.SeekFromCurrentPosition( remainingOffset );
              }
              catch( ArgumentOutOfRangeException )
              {
                throw new ZipReaderException( "The sliding window is too small to reposition the stream after the compressed data." );
              }
            }

            // For WinZip AES, the bytes from the start of data onward are flushed into the SHA1
            // stream to finish the computed code. The stored code is the AuthenticationCodeLength
            // bytes that follow the data.
            if( this.m_aesEncryptionStream != null )
            {
              //Ending sliding window streams and converting them to discarded data streams.
              this.m_slidingWindowStream.FlushWindowToDiscardedDataStream( this.m_startOfDataPosition );

              //Closing the Authentication code Sha1 stream
              byte[] computedAuthenticationCode = this.m_sha1Stream.ComputeFinalHash();
              // Detached before closing so the window feeds nothing more into the finished hash.
              this.m_slidingWindowStream.DiscardedDataStream = null;
              this.m_sha1Stream.Close();
              this.m_sha1Stream = null;

              //Reading the Authentication code contained in the Zip
              byte[] originalAuthenticationCode = new byte[AesEncryptionStream.AuthenticationCodeLength];

              // A short read means the input ended inside the stored code.
              if( this.m_slidingWindowStream.Read( originalAuthenticationCode, 0, originalAuthenticationCode.Length ) < originalAuthenticationCode.Length )
                throw new ZipReaderException( string.Format( "'{0}': Could not read the AES authentication code.", this.m_currentItemInfo.FileName ) );

              // Validating the Authentication code
              for( int i = 0; i < originalAuthenticationCode.Length; i++ )
              {
                if( computedAuthenticationCode[ i ] != originalAuthenticationCode[ i ] )
                  throw new ZipReaderException( string.Format( "'{0}': The calculated AES authentication value does not match the value read from the zip file.", this.m_currentItemInfo.FileName ) );
              }
            }
          }
          catch( ZipIOException e )
          {
            // Rethrown as ZipReaderException with the item name appended to the message.
            throw new ZipReaderException( e.Message + " Item " + this.m_currentItemInfo.FileName + "."
              );
          }
          finally
          {
            //End of the SlidingWindows and the WindowStreams
            this.m_readerStream.Close();
            this.m_readerStream = null;
            this.m_aesEncryptionStream = null;
            this.m_compressedStream = null;

            // Runs even when a check throws, so the start-of-data anchor is always released. Every
            // AddRelativePosition is paired with a RemoveRelativePosition.
            this.m_slidingWindowStream.RemoveRelativePosition( this.m_startOfDataPosition );
            this.m_startOfDataPosition = null;
          }

          this.m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
          // Searches for the descriptor signature, or for the next local or central header when
          // the item has no descriptor, and sets the state from what it finds. Throws if nothing
          // is found.
          this.ReadNextHeaderInLastReadBuffer( this.m_currentItemInfo );

          if( this.m_currentItemInfo.HasDescriptorHeader == true )
          {
            // The search falls back to directory and end signatures. With the descriptor flag set,
            // only a descriptor is accepted here.
            if( this.m_zipReaderState != ZipReaderState.READ_DATA_DESCRIPTOR )
              throw new InvalidZipStructureException( "DataDescriptorHeader signature was expected but not found." );

            this.ReadItemDataDescriptorHeader( this.m_currentItemInfo );
            this.m_zipReaderState = ZipReaderState.INTIALIZE_ZIP_READER;
          }

          // Verify Crc.
          if( this.m_currentItemInfo.Encrypted == false || ( this.m_currentItemInfo.Encrypted == true && this.m_currentItemInfo.EncryptionMethod != EncryptionMethod.WinZipAes ) )
          {
            if( ( int )this.m_currentItemInfo.Crc32 != this.m_checksumStream.Checksum )
              throw new ZipReaderException( string.Format( "'{0}': The calculated CRC does not match the CRC written in the {1} header.", this.m_currentItemInfo.FileName, this.m_currentItemInfo.HasDescriptorHeader == true ? "data descriptor" : "local" ) );

            this.m_checksumStream = null;
          }

          // Reset the file uncompressed size;
          this.m_uncompressedSize = 0;
        }
        else
          this.OnByteProgression();
      }

      return readBytes;
    }

    #endregion ReadItemData methos group

    #region ReadEndHeader methos group


    /// <summary>
    /// Call this after ReadItemLocalHeader returns null. Walks the central headers, the Zip64 end
    /// header, the locator and the end header in whatever order their signatures appear. Stops at
    /// IDLE. A second call returns null, and a call made before the items are exhausted throws.
    /// </summary>
    public ZipEndHeader ReadEndHeader()
    {
      if( this.m_zipReaderState == ZipReaderState.IDLE )
        return null;

      ZipSignatureType signatureType = ZipSignatureType.CentralHeader;
      ZipEndHeader zipEndHeader = new ZipEndHeader();
      ReaderWriterItemInfo itemInfo = new ReaderWriterItemInfo( ( ExtraHeaderList )null );

      while( this.m_zipReaderState != ZipReaderState.IDLE )
      {
        if( this.m_zipReaderState == ZipReaderState.READ_CENTRAL_HEADER )
        {
          // Central headers are parsed only to move past them. The same scratch item info is
          // overwritten each time.
          itemInfo.ReadCentralHeader( this.m_binaryReader, this.m_defaultExtraHeaders );
          signatureType = this.ReadSignature();
        }
        else if( this.m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER )
        {
          this.ReadZip64EndHeader( zipEndHeader );
          signatureType = this.ReadSignature();
        }
        else if( this.m_zipReaderState == ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR )
        {
          this.ReadZip64EndHeaderLocator( zipEndHeader );
          signatureType = this.ReadSignature();
        }
        else if( this.m_zipReaderState == ZipReaderState.READ_ENDHEADER )
        {
          this.ReadEndHeader( zipEndHeader );
          this.EndHeaderReached();
          this.m_zipReaderState = ZipReaderState.IDLE;
        }
        else
        {
          throw new ZipReaderException( "ReadEndHeader() cannot read the ending header because the stream has not reached the ending header part of the zip archive yet." );
        }

        // No signature is read after the end header, so the switch is skipped once IDLE.
        if( this.m_zipReaderState != ZipReaderState.IDLE )
        {
          switch( signatureType )
          {
            case ZipSignatureType.CentralHeader:
              // normal signature and state do nothing
              break;

            case ZipSignatureType.Zip64EndHeader:
              this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
              break;

            case ZipSignatureType.Zip64EndHeaderLocator:
              this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
              break;

            case ZipSignatureType.EndHeader:
              this.m_zipReaderState = ZipReaderState.READ_ENDHEADER;
              break;

            default:
              throw new InvalidZipStructureException( "A signature that violates the Zip file format was found." );
          }
        }
      }

      return zipEndHeader;
    }

    #endregion ReadEndHeader methos group

    #region Private helpers

    /// <summary>
    /// Builds the stream chain for the item: the raw window (bounded when the size is known), then
    /// decryption, then the decompressor or an empty window, then the CRC stream. The outermost
    /// stream goes in m_readerStream. m_startOfDataPosition is left anchored for ReadItemData.
    /// </summary>
    internal void InitializeZipReader( ReaderWriterItemInfo itemInfo )
    {
      // In some cases, we must not treat the item as empty even if the compressed size stated in the header
      // is 0 since the header might be incomplete regarding the pending descriptor header.
      bool isEmptyFile = this.IsEmptyFile( itemInfo, 0 );

      CompressionMethod compMethod = CompressionMethod.Deflated;

      switch( itemInfo.CompressionMethod )
      {
        case ZipCompressionMethod.BWT:
          {
            compMethod = CompressionMethod.BWT;
            break;
          }

        case ZipCompressionMethod.BZip2:
          {
            compMethod = CompressionMethod.BZip2;
            break;
          }

        case ZipCompressionMethod.Deflated:
          {
            compMethod = CompressionMethod.Deflated;
            break;
          }

        case ZipCompressionMethod.Deflated64:
          {
            compMethod = CompressionMethod.Deflated64;
            break;
          }

        case ZipCompressionMethod.LZMA:
          {
            compMethod = CompressionMethod.LZMA;
            break;
          }

        case ZipCompressionMethod.Stored:
          {
            // With a descriptor and a compressed size of 0, the size is unknown. Stored data has
            // no end marker, so it cannot be bounded. Folder names ending in the separator and
            // items detected as empty are still accepted.
            if( ( !itemInfo.FileName.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
              && ( itemInfo.HasDescriptorHeader == true )
              && ( itemInfo.CompressedSizeUnsigned == 0 )
              && !isEmptyFile )
              throw new ZipReaderException( "Compression method Stored is not supported by " + this.GetType() + " when LocalHeader does not contains CompressedSize field (item " + itemInfo.FileName + ")" ); //When the Compressed size is in a descriptor header, it not possible to determine the size so it cannot work.
            else
              compMethod = CompressionMethod.Stored;
          }
          break;
        case ZipCompressionMethod.PPMd:
          {
            compMethod = CompressionMethod.PPMd;
            break;
          }

        default:
          {
            string name = null;

            name = Enum.GetName( typeof( ZipCompressionMethod ), itemInfo.CompressionMethod );

            // Enum.GetName returns null for a value outside the enum, so the numeric form is used.
            throw new ZipReaderException( string.Format( "Compression method '{0}' is not supported by '{1}'", name ?? itemInfo.CompressionMethod.ToString(), this.GetType() ) );
          }
      }


      //get the unZip stream
      Stream unZipStream = this.GetUnzipStream( itemInfo );

      this.m_aesEncryptionStream = null;

      // Anchor at the start of the item's raw data. Each password retry rewinds here.
      object currentPosition = this.m_slidingWindowStream.AddRelativePosition();

      // if file is encrypted, wrap the inner stream in a decryption stream
      if( itemInfo.Encrypted == true )
      {
        bool invalidPassword = false;
        string encryptionPassword = null;

        if( string.IsNullOrEmpty( encryptionPassword ) )
          encryptionPassword = this.m_encryptionPassword;

        #region attempt to decrypt until success

        do
        {
          invalidPassword = string.IsNullOrEmpty( encryptionPassword );

          if( invalidPassword == false )
          {
            switch( itemInfo.EncryptionMethod )
            {
              case EncryptionMethod.Compatible:
                long encryptionKey;

                // The Compatible key comes from the CRC's upper 16 bits when the CRC is known up
                // front; for example, CRC 0x12345678 gives 0x1234. With a descriptor, the CRC is
                // not in the local header, so OriginalEncryptionKey is used.
                if( itemInfo.HasDescriptorHeader == true )
                  encryptionKey = itemInfo.OriginalEncryptionKey;
                else
                  encryptionKey = ( itemInfo.Crc32 >> 16 );

                try
                {
                  unZipStream = new ZCryptStream( unZipStream, encryptionPassword, m_defaultPasswordTextEncoding, encryptionKey, false );
                }
                catch( ZCryptException )
                {
                  try
                  {
                    // first fallback - to workaround bug when initial encryption key did not match
                    // key defined in stream header

                    // update key used
                    encryptionKey = itemInfo.EncryptionKey;

                    // reset input streams to setup position
                    unZipStream.Close(); // must close outer instance
                    unZipStream = null;
                    // pos is the number of bytes consumed since the anchor. Seeking by -pos
                    // returns to it; for example, 12 bytes read gives a seek of -12.
                    long pos = this.m_slidingWindowStream.GetRelativePosition( currentPosition );
                    this.m_slidingWindowStream.SeekFromCurrentPosition( 0 - pos ); // move back start to where it was
                    unZipStream = this.GetUnzipStream( itemInfo );

                    // try again - create anew stream
                    unZipStream = new ZCryptStream( unZipStream, encryptionPassword, m_defaultPasswordTextEncoding, encryptionKey, false );
                  }
                  catch( ZCryptException )
                  {
                    // retry again
                    invalidPassword = true;
                  }
                }
                break;

              case EncryptionMethod.WinZipAes:
                try
                {
                  // A wrong password surfaces as InvalidDecryptionPasswordException from the
                  // constructor.
                  unZipStream = this.m_aesEncryptionStream = new AesEncryptionStream( unZipStream, this.m_aesAlgorithmManager, this.m_rfc2898DeriveBytesManager, encryptionPassword, this.m_defaultPasswordTextEncoding, itemInfo.EncryptionStrength, false, false );

                  // We need to confirm the integrity of the decrypted data, so we need to get to the Authentication
                  // code contained after the stream and we need to create an Sha1 authentication code from the data
                  // we decompress. 

                  this.m_sha1Stream = new SHA1Stream( null, this.m_aesEncryptionStream.AuthenticationKey );
                  // The window passes the bytes it discards to the keyed SHA1 stream, so the code
                  // is computed over the raw data as it streams.
                  this.m_slidingWindowStream.DiscardedDataStream = this.m_sha1Stream;
                }
                catch( InvalidDecryptionPasswordException )
                {
                  invalidPassword = true;
                }
                break;

              default:
                {
                  string name = null;

                  name = Enum.GetName( typeof( EncryptionMethod ), itemInfo.EncryptionMethod );

                  throw new ZipReaderException( string.Format( "Encryption method '{0}' is not supported by '{1}'", name ?? itemInfo.EncryptionMethod.ToString(), this.GetType() ) );
                }
            }
          }

          // check decryption/encryption
          if( invalidPassword == true )
          {
            // invalid password - use event to call user of decryption stream to supply a new password
            string newPassword = string.Empty;
            bool abort = false;
            this.OnInvalidPassword( ref newPassword, ref abort );

            if( abort == true || string.IsNullOrEmpty( newPassword ) )
              throw new ZipReaderException( "Password exception for item " + itemInfo.FileName + ". ZipReader process aborted." );

            encryptionPassword = newPassword;
            this.m_encryptionPassword = newPassword;
            this.m_currentZipItemLocalHeader.EncryptionPassword = newPassword;

            // reset input streams to setup position
            unZipStream.Close(); // must close outer instance
            unZipStream = null;
            this.m_aesEncryptionStream = null;
            long pos = this.m_slidingWindowStream.GetRelativePosition( currentPosition );
            this.m_slidingWindowStream.SeekFromCurrentPosition( 0 - pos ); // move back start to where it was
            unZipStream = this.GetUnzipStream( itemInfo );
          }
        }
        while( invalidPassword == true );

        #endregion
      }

      this.m_slidingWindowStream.RemoveRelativePosition( currentPosition );
      // Re-anchored after any bytes the decryption stream read while being built. This is where
      // the AES flush later starts.
      this.m_startOfDataPosition = this.m_slidingWindowStream.AddRelativePosition();

      int compensationForAESMetadata;

      // For AES, the emptiness probe skips 2+2+2+2+2 = 10 bytes before looking for a signature.
      if( itemInfo.Encrypted == true && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
        compensationForAESMetadata = ( 2 + 2 + 2 + 2 + 2 );
      else
        compensationForAESMetadata = 0;

      // Once either probe finds the item empty, it stays empty.
      isEmptyFile = ( isEmptyFile || this.IsEmptyFile( itemInfo, compensationForAESMetadata ) );

      Stream compressedReadStream;

      // No need to create a decompressor for emtpty items.

      if( isEmptyFile == true )
      {
        // Set tthe unzip stream in seek mode
        if( unZipStream.CanSeek == false )
          unZipStream = new PositionedStream( unZipStream );

        // An empty item gets a zero-length window, so the first read returns 0. Leaving
        // m_compressedStream null also skips the repositioning in ReadItemData.
        compressedReadStream = new WindowStream( unZipStream, 0 );

        // Keep the empty unzip stream.
        this.m_compressedStream = null;
      }
      else
      {

        // While the compression method is LZMA, we need to create the decompressor with the correct information about the size of the
        // item.
        if( compMethod == CompressionMethod.LZMA )
        {
          ulong compressedFileSize;
          ulong unCompressedFileSize;

          // With a descriptor, the sizes are unknown up front, so LZMA must stop at its end
          // marker. ulong.MaxValue cast to long is -1.
          if( itemInfo.HasDescriptorHeader == true )
          {
            if( itemInfo.UsesLZMAEndOfStreamMarker == false )
              throw new ZipReaderException( "Item: '" + itemInfo.FileName + "' has no LZMA end of data marker and an unknown compressed size. The operation cannot continue." );

            compressedFileSize = ulong.MaxValue;
            unCompressedFileSize = ulong.MaxValue;
          }
          else if( itemInfo.UsesLZMAEndOfStreamMarker == true && itemInfo.Encrypted == true && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
          {
            compressedFileSize = ulong.MaxValue;
            unCompressedFileSize = ulong.MaxValue;
          }
          else
          {
            compressedFileSize = itemInfo.CompressedSizeUnsigned;
            unCompressedFileSize = itemInfo.UncompressedSizeUnsigned;
          }

          this.m_compressedStream = new CompressedStream( unZipStream, DecompressorFactory.CreateLzmaDecompressor( ( long )compressedFileSize, ( long )unCompressedFileSize, LZMAHeaderType.RAW ) );
        }
        else
        {
          CompressionMethod compOption = compMethod;
          if( this.m_useUnsafeCompressionMethodVersions )
          {
            compOption = ( CompressionMethod )( ( int )compOption + 1000 );
          }
          this.m_compressedStream = new CompressedStream( unZipStream, compOption, itemInfo.CompressionLevel );
        }

        this.m_compressedStream.Transient = false;
        compressedReadStream = this.m_compressedStream;
      }


      // We don't need to checksum for an encrypted stream method AES because the AuthenticationCode contains an SHA-1 hash used to verify the integrity of the data.
      if( ( itemInfo.Encrypted == true ) && ( itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) )
      {
        this.m_checksumStream = null;
        this.m_readerStream = compressedReadStream;
      }
      else
      {
        // For every method except WinZip AES, the CRC is computed over the decompressed bytes as
        // the caller reads them.
        this.m_checksumStream = new ChecksumStream( compressedReadStream, ChecksumType.CRC32 );
        this.m_readerStream = this.m_checksumStream;
      }

    }


    /// <summary>
    /// The item is empty when it has no descriptor and a compressed size of 0, or when it is AES
    /// vendor version 1 with a CRC of 0. For other non-Stored items, the method peeks four bytes at
    /// the current position plus extraOffset. With a descriptor, a descriptor signature there means
    /// empty; without one, a central or end signature does. The position is always restored.
    /// </summary>
    internal bool IsEmptyFile( ReaderWriterItemInfo itemInfo, int extraOffset )
    {
      bool isEmptyFile = ( itemInfo.HasDescriptorHeader == false && itemInfo.CompressedSizeUnsigned == 0 );

      // An AES (vendor version 1) item with a CRC of 0 holds no data.
      isEmptyFile = isEmptyFile || ( ( itemInfo.Crc32 == 0 ) && ( itemInfo.Encrypted ) && ( itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) && ( itemInfo.EncryptionVendorVersion == 1 ) );

      //support files that store no compressed size when descriptor headers are not used. 
      object currentPosition;
      ZipSignatureType signatureFound = ZipSignatureType.EndHeader;

      // The Zip specification defines that, in the case of the Deflated method, if the first byte is 0x08 (Deflate stream format) or 
      // 0x18 (Deflate64 stream format), the data maybe empty. In the case of LZMA and BZip2, we can't know based on the first 
      // 2 bytes and the items also support using a descriptor header, which requires us to continue looking for an empty file (there
      // will be no descriptor header to validate, since the file is empty, so we must account for that in the IsEmptyFile() method.
      if( ( isEmptyFile == false ) && ( itemInfo.CompressionMethod != ZipCompressionMethod.Stored ) )
      {
        currentPosition = this.m_slidingWindowStream.AddRelativePosition();
        this.m_slidingWindowStream.SeekFromCurrentPosition( extraOffset );

        if( this.ReadSignature( out signatureFound ) == true )
        {
          if( itemInfo.HasDescriptorHeader == true )
            isEmptyFile = ( signatureFound == ZipSignatureType.DataDescriptor );
          else
            isEmptyFile = ( ( signatureFound == ZipSignatureType.EndHeader ) || ( signatureFound == ZipSignatureType.CentralHeader ) );
        }
        this.m_slidingWindowStream.SeekFromCurrentPosition( currentPosition );
        this.m_slidingWindowStream.RemoveRelativePosition( currentPosition );
      }

      return isEmptyFile;
    }


    internal void OnInvalidPassword( ref string newPassword, ref bool abort )
    {
      EventHandler<ZipReaderInvalidPasswordEventArgs> handler = this.InvalidPassword;

      // The event starts from the values passed in. With no handler, they return unchanged.
      ZipReaderInvalidPasswordEventArgs eventArgs = new ZipReaderInvalidPasswordEventArgs( this.m_currentZipItemLocalHeader );
      eventArgs.NewPassword = newPassword;
      eventArgs.Abort = abort;

      if( handler != null )
      {
        handler( this, eventArgs );
        newPassword = eventArgs.NewPassword;
        abort = eventArgs.Abort;
      }
    }


    /// <summary>
    /// Always consumes four bytes, even when they match no signature. On a miss it returns false
    /// and leaves LocalHeader in the out value.
    /// </summary>
    internal bool ReadSignature( out ZipSignatureType signatureType )
    {
      bool signatureIsFound = true;

      byte[] signatureBytes = new byte[ 4 ];
      this.Read( signatureBytes, 0, 4 );
      UInt32 headerSignature = BitConverter.ToUInt32( signatureBytes, 0 );

      // default
      signatureType = ZipSignatureType.LocalHeader;

      switch( headerSignature )
      {
        case ItemHeader.CentralSignature: // central header
          {
            signatureType = ZipSignatureType.CentralHeader;
            break;
          }
        case ItemHeader.DescriptorSignature: // data descriptor
          {
            signatureType = ZipSignatureType.DataDescriptor;
            break;
          }

        case ItemHeader.LocalSignature: // local header
          {
            signatureType = ZipSignatureType.LocalHeader;
            break;
          }

        case ZipEndHeader.Zip64Signature: // Zip64 end header
          {
            signatureType = ZipSignatureType.Zip64EndHeader;
            break;
          }


        case ZipEndHeader.Zip64LocatorSignature: // Zip64 end header locator
          {
            signatureType = ZipSignatureType.Zip64EndHeaderLocator;
            break;
          }

        case ZipEndHeader.Signature: // end header
          {
            signatureType = ZipSignatureType.EndHeader;
            break;
          }

        default:
          {
            signatureIsFound = false;
            break;
          }
      }

      return signatureIsFound;
    }


    /// <summary>
    /// Throws when the four bytes match no known signature.
    /// </summary>
    internal ZipSignatureType ReadSignature()
    {
      ZipSignatureType signatureType;

      if( this.ReadSignature( out signatureType ) == false )
        throw new InvalidZipStructureException( "No zip header signature found." );

      return signatureType;
    }


    /// <summary>
    /// The signature is already consumed, so the header starts four bytes back; a position of 104
    /// gives an offset of 100. An offset that is already set, or a position of 0, is left alone.
    /// </summary>
    internal void DoReadItemLocalHeader( ReaderWriterItemInfo itemInfo )
    {
      // When we are reading from a non-seekable stream, the position may already been at the point where we internally call this method,
      // so we will use the stream position instead of the current position. We also must
      // validate that the stream was not already used in a case where a file was closed while the stream was not yet fully read. In this case,
      // we cannot set the m_localHeaderOffset since there is already existing information. 
      if( itemInfo.LocalHeaderOffset == 0 )
      {
        long currentPosition = this.m_slidingWindowStream.GetRelativePosition( this.m_innerStreamPosition );
        if( currentPosition > 0 )
        {
          currentPosition = currentPosition - 4;
          itemInfo.LocalHeaderOffset = currentPosition;
        }
      }
      itemInfo.ReadLocalHeader( this.m_binaryReader, this.m_defaultExtraHeaders );
    }


    internal void ReadItemDataDescriptorHeader( ReaderWriterItemInfo itemInfo )
    {
      UInt64 originalCompressedSize = itemInfo.CompressedSizeUnsigned;

      itemInfo.ReadDescriptorHeader( this.m_binaryReader );

      // emtpy items lacking descriptor
      if( ( itemInfo.CompressionMethod == ZipCompressionMethod.Stored ) && ( originalCompressedSize != 0 ) && ( originalCompressedSize != itemInfo.CompressedSizeUnsigned ) )
      {
        // item is uncompressed (stored) and has a size, so a size mismatch between local header and descriptor header is indicative of corruption
        throw new InvalidZipStructureException( string.Format( "Compressed size mismatch on uncompressed item {0}. Local header stated {1} bytes while descriptor header states {2} bytes", itemInfo.FileName, originalCompressedSize, itemInfo.CompressedSizeUnsigned ) );
      }
    }


    internal void ReadZip64EndHeader( ZipEndHeader endHeader )
    {
      // The offset is taken after the signature has been read.
      endHeader.m_currentOffset = this.m_slidingWindowStream.GetRelativePosition( this.m_innerStreamPosition );
      // A 64-bit field and two 16-bit fields are read and discarded.
      this.ReadUInt64();
      this.ReadUInt16();
      this.ReadUInt16();
      endHeader.m_currentDiskNumber = this.ReadUInt32();
      endHeader.m_centralDiskNumber = this.ReadUInt32();
      endHeader.m_nbCentralOnCurrDisk = this.ReadUInt64();
      endHeader.m_nbCentralHeaders = this.ReadUInt64();
      endHeader.m_centralDirSize = this.ReadUInt64();
      endHeader.m_centralDirOffset = ( long )this.ReadUInt64();
    }


    internal void ReadZip64EndHeaderLocator( ZipEndHeader endHeader )
    {
      endHeader.m_zip64EndHeaderDisk = this.ReadUInt32();
      endHeader.m_zip64EndHeaderOffset = ( long )this.ReadUInt64();
      endHeader.m_currentDiskNumber = this.ReadUInt32();
      // Kept one lower than stored, so 3 becomes 2; 0 stays 0.
      if( endHeader.m_currentDiskNumber > 0 )
        endHeader.m_currentDiskNumber--;
    }


    internal void ReadEndHeader( ZipEndHeader endHeader )
    {
      endHeader.m_currentOffset = this.m_slidingWindowStream.GetRelativePosition( this.m_innerStreamPosition );
      endHeader.m_currentDiskNumber = this.ReadUInt16();
      endHeader.m_centralDiskNumber = this.ReadUInt16();
      endHeader.m_nbCentralOnCurrDisk = this.ReadUInt16();
      endHeader.m_nbCentralHeaders = this.ReadUInt16();
      endHeader.m_centralDirSize = this.ReadUInt32();
      endHeader.m_centralDirOffset = this.ReadUInt32();
      endHeader.m_zipCommentLength = this.ReadUInt16();

      if( endHeader.m_zipCommentLength > 0 )
      {
        byte[] zipComment = this.ReadBytes( endHeader.m_zipCommentLength );
        // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of throwing,
        // so the length is checked.
        if( zipComment.Length != endHeader.m_zipCommentLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading an ending header from a zip file." );

        // Note: this is not UTF-8 encoded, but IBM code page 437. 
        Encoding encoding = Encoding.Default;
        endHeader.m_zipComment = encoding.GetString( zipComment, 0, zipComment.Length );
      }
    }


    internal void OnByteProgression()
    {
      if( this.ByteProgression != null )
      {
        ZipReaderByteProgressionEventArgs progressEventArgs = null;

        // Use the ItemInfo size of the entry only when greater than 0
        // This value may be invalid in some archives.
        if( this.m_currentItemInfo.UncompressedSize != 0 )
          progressEventArgs = new ZipReaderByteProgressionEventArgs( this.m_currentZipItemLocalHeader, this.m_uncompressedSize, this.m_currentItemInfo.UncompressedSize );
        else
          progressEventArgs = new ZipReaderByteProgressionEventArgs( this.m_currentZipItemLocalHeader, this.m_uncompressedSize );

        this.ByteProgression( this, progressEventArgs );
        progressEventArgs = null;
      }
    }

    // This method uses only the sliding window stream to read uncompressed data
    internal int Read( byte[] buffer, int offset, int count )
    {
      return this.m_slidingWindowStream.Read( buffer, offset, count );
    }


    internal void CentralHeaderReached()
    {
    }


    internal void EndHeaderReached()
    {
    }

    // Find one of the specified signatures in the buffer of the inner stream.
    internal long FindSignatureInBuffer( out uint signatureFound, params uint[] signatures )
    {
      long result = -1;
      object currentPosition;
      StreamSearcher searcher;
      int signatureIndexFound;

      // Keep the current position to be able to restore it later.
      currentPosition = this.m_slidingWindowStream.AddRelativePosition();

      // Create the searcher.
      searcher = new StreamSearcher( this.m_slidingWindowStream );


      if( ( result = this.FindSignatureInBuffer( currentPosition, searcher, out signatureIndexFound, signatures ) ) > -1 )
      {
        signatureFound = signatures[ signatureIndexFound ];
      }
      else
      {
        signatureFound = ItemHeader.CentralSignature;
        // Find the central header signature or ZIP32 end header signature in the sliding window
        if( ( result = this.FindSignatureInBuffer( currentPosition, searcher, out signatureIndexFound, signatureFound ) ) <= -1 )
        {
          signatureFound = ZipEndHeader.Zip64Signature;
          if( ( result = this.FindSignatureInBuffer( currentPosition, searcher, out signatureIndexFound, signatureFound ) ) <= -1 )
          {
            signatureFound = ZipEndHeader.Zip64LocatorSignature;
            if( ( result = this.FindSignatureInBuffer( currentPosition, searcher, out signatureIndexFound, signatureFound ) ) <= -1 )
            {
              signatureFound = ZipEndHeader.Signature;
              result = this.FindSignatureInBuffer( currentPosition, searcher, out signatureIndexFound, signatureFound );
            }
          }
        }
      }

      // Restore the position of the stream when the central header is not found. This will prevent
      // any exception which can occur when trying to seek further into the stream.
      if( result < 0 )
      {
        long backwardSeekOffset = this.m_slidingWindowStream.GetRelativePosition( currentPosition );
        this.m_slidingWindowStream.SeekFromCurrentPosition( 0 - backwardSeekOffset );
      }

      this.m_slidingWindowStream.RemoveRelativePosition( currentPosition );
      return result;
    }


    private long FindSignatureInBuffer( object startingPosition, StreamSearcher searcher, out int signatureIndexFound, params uint[] signatures )
    {
      long result;

      // Every attempt starts over from the saved starting position.
      long backwardSeekOffset = this.m_slidingWindowStream.GetRelativePosition( startingPosition );

      this.m_slidingWindowStream.SeekFromCurrentPosition( 0 - backwardSeekOffset ); // move back start to where it was

      // Locked during the search so the start stays reachable for the next attempt.
      this.m_slidingWindowStream.LockWindow();

      if( searcher.Find( out signatureIndexFound, signatures ) == true )
        result = this.m_slidingWindowStream.GetRelativePosition( this.m_innerStreamPosition );
      else
        result = -1;

      this.m_slidingWindowStream.UnlockWindow();

      return result;
    }


    /// <summary>
    /// With a descriptor, only the descriptor signature is sought first. Without one, the next
    /// local or central header is sought. Returns the position where the search stopped.
    /// </summary>
    internal long ReadNextHeaderInLastReadBuffer( ReaderWriterItemInfo itemInfo )
    {
      bool signatureIsFound = false;
      long result = 0;

      uint signatureExpected = 0;
      uint signatureFound = 0;

      // If the itemFileInfo has a decriptor header, we can avoid looking into the following local or central headers
      if( itemInfo.HasDescriptorHeader )
      {
        signatureExpected = ItemHeader.DescriptorSignature;
        result = this.FindSignatureInBuffer( out signatureFound, signatureExpected );
      }
      else
      {
        signatureExpected = ItemHeader.LocalSignature;
        result = this.FindSignatureInBuffer( out signatureFound, signatureExpected, ItemHeader.CentralSignature );
      }

      if( result > -1 )
        signatureIsFound = true;

      if( !signatureIsFound )
        throw new InvalidZipStructureException( "Unable to find Zip header: 0x" + signatureExpected.ToString( "X8" ) + " (after item " + this.m_currentItemInfo.FileName + ")" );

      // Find the latest zip reader state
      switch( signatureFound )
      {
        case ItemHeader.CentralSignature: // central header
          this.m_zipReaderState = ZipReaderState.READ_CENTRAL_HEADER;
          break;

        case ZipEndHeader.Zip64Signature: // Zip64 end header
          this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER;
          break;

        case ZipEndHeader.Zip64LocatorSignature: // Zip64 end header locator
          this.m_zipReaderState = ZipReaderState.READ_ZIP64_ENDHEADER_LOCATOR;
          break;

        case ZipEndHeader.Signature: // end header
          this.m_zipReaderState = ZipReaderState.READ_ENDHEADER;
          break;

        case ItemHeader.DescriptorSignature: // data descriptor
          this.m_zipReaderState = ZipReaderState.READ_DATA_DESCRIPTOR;
          break;

        case ItemHeader.LocalSignature: // local header
          this.m_zipReaderState = ZipReaderState.READ_LOCAL_HEADER;
          break;

        default:
          throw new ZipReaderException( "Unexpected ZipReader state." );
      }

      return result;
    }


    internal Stream GetRawInnerStream()
    {
      return new TransientStream( this.m_slidingWindowStream ); // we must not allow inner stream as we need to take over.
    }


    /// <summary>
    /// The data is bounded by a window when the size is known: either there is no descriptor, or
    /// the item is Stored with a nonzero size. Otherwise the decompressor has to find its own end.
    /// </summary>
    internal Stream GetUnzipStream( ReaderWriterItemInfo itemInfo )
    {
      Stream rawStream = this.GetRawInnerStream();
      ulong compressedSize = itemInfo.CompressedSizeUnsigned;

      // check for embedded size, if any - directory items do not have data, but they report an
      // uncompressed size even when no data associated. if no descriptor header but the local header has a compressed
      // size, we need to slap in a window stream.

      if( !itemInfo.HasDescriptorHeader || ( ( itemInfo.CompressionMethod == ZipCompressionMethod.Stored ) && ( compressedSize != 0 ) ) )
      {
        if( itemInfo.Encrypted && ( itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes ) )
        {
          if( compressedSize < AesEncryptionStream.AuthenticationCodeLength )
            throw new ZipReaderException( "Compressed size of " + compressedSize.ToString() + "is invalid for item " + itemInfo.FileName + "." );

          // The stored AES size includes the trailing code, which is read separately; a size S
          // gives a window of S minus AuthenticationCodeLength. A size smaller than the code
          // throws.
          compressedSize -= AesEncryptionStream.AuthenticationCodeLength; // AES authentication code is not stored in compressed
        }

        rawStream = new WindowStream( rawStream, ( long )compressedSize );
      }

      return rawStream;
    }


    internal UInt16 ReadUInt16()
    {
      return this.m_binaryReader.ReadUInt16();
    }


    internal UInt32 ReadUInt32()
    {
      return this.m_binaryReader.ReadUInt32();
    }


    internal UInt64 ReadUInt64()
    {
      return this.m_binaryReader.ReadUInt64();
    }


    internal byte[] ReadBytes( int byteCount )
    {
      return this.m_binaryReader.ReadBytes( byteCount );
    }

    #endregion Private helpers

    #region Private fields

    // This is the original InputStream that was supplied by the user.
    private Stream m_originalInputStream;
    // Keep a reference to the latest local header readed to make available this information to the ZipHeaderProcessedEventHandler
    private ZipItemLocalHeader m_currentZipItemLocalHeader;
    // This contains the representation of the item information read from the zip stream by the ReaderWriter.
    private ReaderWriterItemInfo m_currentItemInfo;

    // This is the stream used to read the content of the item whith an extended API version.
    private Stream m_readerStream;

    // This is the decompressor used to extract the compressed data of the current item.
    private CompressedStream m_compressedStream;

    // This is the stream checksuming the current item during the decompression.
    private ChecksumStream m_checksumStream;

    // This is the stream acting as a buffer between the compressed data and the ZipReader.
    private SlidingWindowStream m_slidingWindowStream;

    // This is the stream used to decrypt the item data if the item is encrypted with WinZip AES.
    private AesEncryptionStream m_aesEncryptionStream;

    // This is the stream used to create that authentication code after the decryption of the item data.
    private SHA1Stream m_sha1Stream;

    // BinaryReader used to decode low level information.
    private BinaryReader m_binaryReader;

    // This contains the current state of the ZipReader.
    private ZipReaderState m_zipReaderState;

    // This contains the decryption password if any has been provided.
    private string m_encryptionPassword;

    //The position about the inner stream passed by the user.
    private object m_innerStreamPosition;

    // This contains the position where the readable stream should starts reading.
    private object m_startOfDataPosition;

    // This contains the number of uncompressed bytes read for the current item.
    private long m_uncompressedSize;

    // This is the manager that manages the AES algorithm implementation creation
    private IAesAlgorithmManager m_aesAlgorithmManager;

    // This indicates if the ZipReader is allow to close the inputStream.
    private bool m_closeInputStream;

    // This is the manager that manages the Rfc2898DeriveBytes creation and caching
    private Rfc2898DeriveBytesManager m_rfc2898DeriveBytesManager;

    // This contains information about the state of the ignore headers setting
    private ExtraHeaders m_ignoredExtraHeaders;

    // This contains the list of extra headers to be created on Zip and to be parsed on Unzip
    private ExtraHeaderList m_defaultExtraHeaders;

    /// <summary>
    /// When set, decompressors other than LZMA are created with the method value offset by 1000.
    /// </summary>
    private bool m_useUnsafeCompressionMethodVersions;

    /// <summary>
    /// Used to turn passwords into bytes for both the Compatible and AES streams. It is null unless
    /// a value is set.
    /// </summary>
    private Encoding m_defaultPasswordTextEncoding;

    #endregion Private fields
  }
}
