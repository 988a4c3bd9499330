/*
 * Adapts one zip archive entry to the storage item model. Two small object caches recycle
 * header-writing buffers and per-item text flags, while ZipItemHandler keeps an ItemHeader holding
 * the entry's dates, attributes, comment, sizes, CRC-32 and encryption settings.
 * OnPreparingReadStream stacks three layers on top of the raw entry data: decryption first, then
 * decompression, then a CRC-32 check that is skipped for AES. OpenWrite resets the header's CRC
 * and sizes and records the compression and encryption choices before the base open.
 * OnPreparingWriteStream stacks compression over optional encryption over the storage stream, and
 * OnWritingToStream accumulates the CRC-32 and uncompressed size as data arrives.
 * WriteCentralHeader later emits the entry's central record and advances the end header's
 * counters, and metadata setters call RequiresUpdate, also marking folders persistent.
 */
using System;
using System.IO;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Collections;
using Xceed.Utils.Diagnostics;
using Xceed.Utils.Encryption;
using Xceed.Utils.Exceptions;
using Xceed.Utils.IO;
using Xceed.Utils.Licensing;
using Xceed.Utils.Messages;
using Xceed.Utils.Paths;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;
using Xceed.Utils.Text;
using Xceed.Utils.Threading;
using Xceed.Zip;

namespace Xceed.Zip
{
  /// <summary>
  /// Pools BinaryWriter instances that encode text as UTF-8 into a fixed in-memory buffer, so
  /// header bytes can be built repeatedly without allocating a new buffer each time.
  /// </summary>
  internal class ZipHeaderBinaryWriterCache : ObjectCache<System.IO.BinaryWriter>
  {
    protected override System.IO.BinaryWriter CreateObject()
    {
      // 64 * 1024 = 65536 bytes. A MemoryStream over a supplied array cannot grow, so writing past
      // this size throws. Passing publiclyVisible as true lets callers reach the array through
      // GetBuffer.
      byte[] buffer = new byte[64 * 1024];
      System.IO.BinaryWriter writer = new System.IO.BinaryWriter(
        new System.IO.MemoryStream( buffer, 0, buffer.Length, true, true ),
        System.Text.Encoding.UTF8 );

      return writer;
    }

    /// <summary>
    /// Only Position is rewound: the previous bytes stay in the array, and the stream's Length
    /// remains the full 65536. A user must therefore take Position, not Length, as the size of what
    /// it wrote.
    /// </summary>
    protected override void ResetObject( System.IO.BinaryWriter writer )
    {
      // Re-use the object by resetting the underlying memory stream.
      writer.BaseStream.Position = 0;
    }
  }

  /// <summary>
  /// Pools ItemHeader.TransientData objects, so every reuse starts with both non-ASCII flags false.
  /// </summary>
  internal class TransientDataCache : ObjectCache<ItemHeader.TransientData>
  {
    protected override ItemHeader.TransientData CreateObject()
    {
      return new ItemHeader.TransientData();
    }

    protected override void ResetObject( ItemHeader.TransientData textData )
    {
      // The header writers only ever set these flags: clear what the last item left.
      textData.FileNameContainsNonASCII = false;
      textData.FileCommentContainsNonASCII = false;
    }
  }

  /// <summary>
  /// Almost every property below reads or writes m_header directly, so the header is the single
  /// place where the entry's state lives.
  /// </summary>
  internal sealed class ZipItemHandler : StorageItemHandler
  {
    /// <summary>
    /// Used when an ItemHeader already exists. Both arguments are required.
    /// </summary>
    public ZipItemHandler( ZipHandler zipHandler, ItemHeader header )
      : base( zipHandler, header )
    {
      if( zipHandler == null )
        throw new ArgumentNullException( "zipHandler" );

      if( header == null )
        throw new ArgumentNullException( "header" );

      m_zipHandler = zipHandler;
      m_header = header;
    }

    /// <summary>
    /// A one-character name is taken to be the root folder, which is treated as already existing.
    /// Any other name starts as not existing.
    /// </summary>
    public ZipItemHandler( ZipHandler zipHandler, string fullName )
      : this( zipHandler, fullName, fullName.Length == 1 )
    {
    }

    public ZipItemHandler( ZipHandler zipHandler, string fullName, bool exists )
      : base( zipHandler, exists )
    {
      if( zipHandler == null )
        throw new ArgumentNullException( "zipHandler" );

      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      m_zipHandler = zipHandler;
      // m_item and m_header refer to the same header, which is newly built from the name.
      m_item = m_header = new ItemHeader( fullName );

      // This uses the same one-character rule as the two-argument constructor.
      m_isRootFolder = ( fullName.Length == 1 );

      // A trailing directory separator marks a folder name. Other names keep the field's default
      // of true.
      if( fullName.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
      {
        // Explicitly make the folder as being persisted at the time it's created on the file system.
        m_folderPersistent = ( zipHandler.DefaultFolderPersistence != FolderPersistence.Transient );
      }
    }

    public override bool IsRootFolder
    {
      get
      {
        return m_isRootFolder;
      }
    }

    protected override bool FullNameTooLong( string path, string name )
    {
      // zip-specific policy: no limit on path and total length of path and name.
      return false;
    }

    /// <summary>
    /// decryptionPassword arrives as the context object, which OpenRead supplies through
    /// base.OpenRead, and it must be a non-null string. The wrapping order matters: the raw bytes
    /// are decrypted, the result is decompressed, and the decompressed output is checked against
    /// the header CRC-32, so each layer sees the form of data it expects.
    /// </summary>
    protected override System.IO.Stream OnPreparingReadStream( FileSystemEventsSession session, System.IO.FileShare share, System.IO.Stream innerStream, object context )
    {
      string decryptionPassword = (string)context;

      // The base preparation runs first, so the zip layers wrap whatever stream it returns.
      innerStream = base.OnPreparingReadStream( session, share, innerStream, context );

      try
      {
        bool innerStreamContainsCompressedData = true;

        // Apply decryption first on compression.
        if( this.Encrypted )
        {
          // An encrypted entry is not attempted with an empty password. Instead, the empty
          // password is reported as an invalid password naming the archive.
          if( decryptionPassword.Length == 0 )
            throw new InvalidDecryptionPasswordException( "The decryption password is empty.", m_zipHandler.LastZipFile );

          switch( m_header.EncryptionMethod )
          {
          case EncryptionMethod.Compatible:
            // What the password is checked against depends on how the entry was written. With a
            // descriptor header it is the header's OriginalEncryptionKey; otherwise it is the
            // upper 16 bits of the CRC-32. For example, a Crc32 of 0x1234ABCD gives 0x1234.
            long lastByteTime = ( m_header.HasDescriptorHeader ) ? m_header.OriginalEncryptionKey : ( this.Crc32 >> 16 );

            try
            {
              innerStream = new ZCryptStream( innerStream, decryptionPassword, m_zipHandler.DefaultPasswordTextEncoding, lastByteTime, false );
            }
            catch( ZCryptException )
            {
              // A ZCryptException raised while the stream is set up becomes a wrong-password
              // error. This error carries no archive file.
              throw new InvalidDecryptionPasswordException( "The decryption password is invalid." );
            }
            break;
          case EncryptionMethod.WinZipAes:
            Licenser.VerifyLicense( FeatureID.WinZipAes );

            // The derive-bytes manager comes from the zip handler's DisposableResourceManager
            // rather than being created for each stream.
            Rfc2898DeriveBytesManager rfc2898DeriveBytesManager = this.ZipHandler.DisposableResourceManager.ObtainResource<Rfc2898DeriveBytesManager>( 1 );

            innerStream = new AesEncryptionStream( innerStream, ZipHandler.AesAlgorithmManager, rfc2898DeriveBytesManager, decryptionPassword, m_zipHandler.DefaultPasswordTextEncoding, m_header.EncryptionStrength, false );
            // Clearing this flag skips the ChecksumStream further down for AES entries.
            innerStreamContainsCompressedData = false;
            break;
          default:
            // Any other method stops the read here with a not-supported error.
            throw new FileSystemNotSupportedException( "Unsupported encryption method '" + m_header.EncryptionMethod.ToString() + "'.", null );
          }
        }

        try
        {
          // LZMA is a special case because the Decompressor
          // requires the input stream to contain the unpacked size.
          if( this.CompressionMethod != CompressionMethod.LZMA )
          {
            CompressionMethod compressionMethod = this.CompressionMethod;
            // When unsafe versions are requested, CompressedStream receives a value 1000 above the
            // entry's method. The checked context makes an overflow throw OverflowException
            // instead of wrapping.
            if( m_header.UseUnsafeCompressionMethodVersions )
            {
              compressionMethod = checked( compressionMethod + 1000 );
            }

            innerStream = new CompressedStream( innerStream, compressionMethod, this.CompressionLevel );
          }
          else
          {
            // LZMA needs the decompressor built with the expected compressed and uncompressed
            // sizes taken from the header.
            long compressedSize = this.CompressedSize;
            long uncompressedSize = this.UncompressedSize;
            if( m_header.UsesLZMAEndOfStreamMarker && this.Encrypted && ( m_header.EncryptionMethod == EncryptionMethod.WinZipAes ) )
            {
              // Ignore sizes and wait for end of stream marker to find out the end of the data.
              compressedSize = -1;
              uncompressedSize = -1;
            }

            Xceed.Compression.Decompressor decompressor = Xceed.Compression.DecompressorFactory.CreateLzmaDecompressor( compressedSize, uncompressedSize, Xceed.Compression.LZMA.LZMAHeaderType.Standard );

            innerStream = new CompressedStream( innerStream, decompressor );
          }
        }
        catch( ArgumentException exception )
        {
          // An ArgumentException from building either CompressedStream is treated as an unknown
          // method value and reported as an invalid archive structure.
          throw new InvalidZipStructureException( "The file is compressed with an unknown compression method.", m_zipHandler.LastZipFile, exception );
        }

        if( innerStreamContainsCompressedData )
        {
          // AES encryption already provides an integrity check, so only use the checksum otherwise.
          innerStream = new ChecksumStream( innerStream, ChecksumType.CRC32, (int)this.Crc32 );
        }

        return innerStream;
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// Returns the stream the caller writes uncompressed data into: compression over optional
    /// encryption over the base storage stream. With openStorageOnly, the base stream comes back
    /// unwrapped, and no license checks, header changes or extra-header pruning take place.
    /// </summary>
    protected override System.IO.Stream OnPreparingWriteStream( FileSystemEventsSession session, System.IO.Stream stream, bool openStorageOnly )
    {
      stream = base.OnPreparingWriteStream( session, stream, openStorageOnly );

      System.IO.Stream preparedStream = stream;
      CompressedStream compressedStream;

      if( openStorageOnly )
        return preparedStream;

      // Licensing.
      switch( m_header.CompressionMethod )
      {
      // The license check runs before any stream is built. Methods not listed here need no feature
      // license.
      case ZipCompressionMethod.Deflated64:
        Licenser.VerifyLicense( FeatureID.Deflate64 );
        break;
      case ZipCompressionMethod.BWT:
      case ZipCompressionMethod.BZip2:
        Licenser.VerifyLicense( FeatureID.BZip2_BWT );
        break;
      case ZipCompressionMethod.PPMd:
        Licenser.VerifyLicense( FeatureID.PPMd );
        break;
      }

      compressedStream = null;
      preparedStream = stream;

      try
      {
        // The encryption stream (potentially) needs to be created 
        // before the compressed stream.
        if( this.EncryptionPassword.Length > 0 )
        {
          switch( m_header.EncryptionMethod )
          {
          case EncryptionMethod.Compatible:
            // With TouchFile set, the header's modification and access dates are stamped before
            // the ZCryptStream is built from m_header.EncryptionKey. This fixes the stored dates
            // before any encrypted byte is written.
            if( this.TouchFile )
            {
              m_header.LastModifiedDateTime = DateTime.Now;
              m_header.LastAccessedDateTime = m_header.LastModifiedDateTime;
            }

            preparedStream = new ZCryptStream( stream, this.EncryptionPassword, m_zipHandler.DefaultPasswordTextEncoding, m_header.EncryptionKey, true );
            break;
          case EncryptionMethod.WinZipAes:
            Licenser.VerifyLicense( FeatureID.WinZipAes );

            Rfc2898DeriveBytesManager rfc2898DeriveBytesManager = this.ZipHandler.DisposableResourceManager.ObtainResource<Rfc2898DeriveBytesManager>( 1 );

            preparedStream = new AesEncryptionStream( stream, ZipHandler.AesAlgorithmManager, rfc2898DeriveBytesManager, this.EncryptionPassword, m_zipHandler.DefaultPasswordTextEncoding, m_header.EncryptionStrength, true );
            break;
          default:
            throw new FileSystemNotSupportedException( "Unsupported encryption method '" + m_header.EncryptionMethod.ToString() + "'.", null );
          }
        }

        // LZMA is a special case: the data is written with an
        // end of stream marker.
        if( m_header.CompressionMethod == ZipCompressionMethod.LZMA )
        {
          // The flag is stored in the header so the read path knows the data ends with a marker.
          // For AES entries, the read path then ignores the stored sizes.
          m_header.UsesLZMAEndOfStreamMarker = true;
          compressedStream = new CompressedStream( preparedStream, Xceed.Compression.CompressorFactory.CreateLzmaCompressor( m_header.CompressionLevel, Xceed.Compression.LZMA.LZMAHeaderType.Standard ) );
        }
        else
        {
          CompressionMethod compressionMethod = this.CompressionMethod;
          if( m_header.UseUnsafeCompressionMethodVersions )
          {
            // This applies the same offset of 1000 as on the read path, so both directions pick
            // the same variant.
            compressionMethod = checked( compressionMethod + 1000 );
          }

          compressedStream = new CompressedStream( preparedStream, compressionMethod, m_header.CompressionLevel );
        }
      }
      catch( Exception e )
      {
        // On failure, the compressed stream is closed if it was created; otherwise the base stream
        // is closed. The error is then rethrown, and a CompressionException is wrapped in a
        // ZipIOException naming the archive.
        if( compressedStream != null )
          compressedStream.Close();
        else if( stream != null )
          stream.Close();

        if( e is Compression.CompressionException )
          throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile, e );

        throw;
      }

      int count = m_header.ExtraHeaders.Count;
      // The loop walks from the end so that RemoveAt does not shift entries not yet visited. For
      // example, with 3 headers, indexes 2, 1 and 0 are checked in that order.
      for( int extraIndex = count; --extraIndex >= 0; )
      {
        ExtraHeader extra = m_header.ExtraHeaders[ extraIndex ];

        // User-defined extra headers don't get discarded.
        if( !( extra is UnknownExtraHeader ) )
        {
          // A known (non-user) extra header whose signature is not in
          // ZipHandler.AvailableExtraHeaders is dropped from the entry.
          if( Xceed.Zip.ZipHandler.AvailableExtraHeaders.Find( extra.Signature ) == null )
          {
            m_header.ExtraHeaders.RemoveAt( extraIndex );
          }
        }
      }

      // Pruning happens only after the streams were built without error, because any failure above
      // rethrows first.
      return compressedStream;
    }

    public ZipHandler ZipHandler
    {
      get
      {
        return m_zipHandler;
      }
    }

    public override bool IsFolder
    {
      get
      {
        return m_header.IsFolder;
      }
    }

    /// <summary>
    /// A new value is validated first, so a file/folder mismatch throws before anything is stored.
    /// Setting the current value does nothing.
    /// </summary>
    public FileAttributes FileAttributes
    {
      get
      {
        return m_header.FileAttributes;
      }

      set
      {
        ValidateFileAttributes( value );

        if( m_header.FileAttributes != value )
        {
          m_header.FileAttributes = value;

          if( this.IsFolder )
          {
            // Folders with a non default file attribute must be explicitly persisted.
            this.FolderPersistent = true;
          }

          RequiresUpdate();
        }
      }
    }

    /// <summary>
    /// A new date also turns on HasCreationDateTime. An equal value changes nothing and does not
    /// call RequiresUpdate.
    /// </summary>
    public DateTime CreationDateTime
    {
      get
      {
        return m_header.CreationDateTime;
      }

      set
      {
        if( m_header.CreationDateTime != value )
        {
          m_header.CreationDateTime = value;
          m_header.HasCreationDateTime = true;

          if( this.IsFolder )
          {
            // Folders with a non default date must be explicitly persisted.
            this.FolderPersistent = true;
          }

          RequiresUpdate();
        }
      }
    }

    public DateTime LastModifiedDateTime
    {
      get
      {
        return m_header.LastModifiedDateTime;
      }

      set
      {
        // When CannotSetLastModifiedDateTime is true, the new value is dropped silently, with no
        // exception.
        if( this.CannotSetLastModifiedDateTime() )
          return;

        SetLastModifiedDateTimeCore( value );
      }
    }

    /// <summary>
    /// Only the Directory bit is compared: it must be set for a folder and clear for a file. All
    /// other attribute bits are unrestricted.
    /// </summary>
    public void ValidateFileAttributes( System.IO.FileAttributes attributes )
    {
      if( ( attributes & System.IO.FileAttributes.Directory ) == 0 && this.IsFolder )
      {
        throw new ArgumentException( "A folder can't be turned into a file." );
      }

      if( ( attributes & System.IO.FileAttributes.Directory ) != 0 && !this.IsFolder )
      {
        throw new ArgumentException( "A file can't be turned into a folder." );
      }
    }

    /// <summary>
    /// Returns true only for a file entry that is encrypted with the Compatible method and has a
    /// descriptor header. In that case the read path checks the password against the header's
    /// OriginalEncryptionKey instead of the CRC-32, and the modification date cannot be changed
    /// through LastModifiedDateTime or SetMetadata.
    /// </summary>
    public bool CannotSetLastModifiedDateTime()
    {
      return !this.IsFolder
        && this.Encrypted
        && this.EncryptionMethod == EncryptionMethod.Compatible
        && m_header.HasDescriptorHeader;
    }

    /// <summary>
    /// Skips the CannotSetLastModifiedDateTime check that the property setter applies. An equal
    /// value leaves the header and the update state untouched.
    /// </summary>
    public void SetLastModifiedDateTimeCore( DateTime value )
    {
      if( m_header.LastModifiedDateTime != value )
      {
        m_header.LastModifiedDateTime = value;

        if( this.IsFolder )
        {
          // Folders with a non default date must be explicitly persisted.
          this.FolderPersistent = true;
        }

        RequiresUpdate();
      }
    }

    /// <summary>
    /// The Has flags are not consulted, so creation and last-access dates are returned even when
    /// HasCreationDateTime or HasLastAccessDateTime is false. The incoming ref values are ignored
    /// and overwritten.
    /// </summary>
    public void GetMetadata( ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime, ref DateTime? lastAccessDateTime, ref System.IO.FileAttributes? attributes, ref string comment )
    {
      creationDateTime = m_header.CreationDateTime;
      lastWriteDateTime = m_header.LastModifiedDateTime;
      lastAccessDateTime = m_header.LastAccessedDateTime;

      attributes = m_header.FileAttributes;
      comment = m_header.FileComment;
    }

    /// <summary>
    /// A null lastWriteDateTime, comment or attributes leaves that value alone. A null creation or
    /// last-access date also clears the matching Has flag, because the flag is assigned from
    /// HasValue inside each if. For example, SetMetadata(null, t, null, null, null) turns off both
    /// flags and stores t if it differs and the date may be changed. Folder persistence and
    /// RequiresUpdate happen once at the end, and only if a value actually changed.
    /// </summary>
    public void SetMetadata( DateTime? creationDateTime, DateTime? lastWriteDateTime, DateTime? lastAccessDateTime, FileAttributes? attributes, string comment )
    {
      bool modified = false;

      if( m_header.HasCreationDateTime = creationDateTime.HasValue )
      {
        if( !m_header.CreationDateTime.Equals( creationDateTime.Value ) )
        {
          m_header.CreationDateTime = creationDateTime.Value;
          modified = true;
        }
      }

      if( lastWriteDateTime != null )
      {
        if( !m_header.LastModifiedDateTime.Equals( lastWriteDateTime.Value ) && !this.CannotSetLastModifiedDateTime() )
        {
          m_header.LastModifiedDateTime = lastWriteDateTime.Value;
          modified = true;
        }
      }

      if( m_header.HasLastAccessDateTime = lastAccessDateTime.HasValue )
      {
        if( !m_header.LastAccessedDateTime.Equals( lastAccessDateTime.Value ) )
        {
          m_header.LastAccessedDateTime = lastAccessDateTime.Value;
          modified = true;
        }
      }

      if( comment != null && !m_header.FileComment.Equals( comment ) )
      {
        m_header.FileComment = comment;
        modified = true;
      }

      if( attributes != null && m_header.FileAttributes != attributes.Value )
      {
        // Attributes are validated only when they differ from the current ones. A mismatch throws
        // at this point, after earlier fields in the same call have already been stored.
        ValidateFileAttributes( attributes.Value );

        m_header.FileAttributes = attributes.Value;
        modified = true;
      }

      if( modified )
      {
        if( this.IsFolder )
        {
          // Folders with a non default date must be explicitly persisted.
          this.FolderPersistent = true;
        }

        RequiresUpdate();
      }
    }

    /// <summary>
    /// OnPreparingWriteStream reads this for Compatible-encrypted entries to stamp the current
    /// time. OnClosingWriteStream sets it back to true after a physical write.
    /// </summary>
    public bool TouchFile
    {
      get
      {
        return m_touchFile;
      }
      set
      {
        m_touchFile = value;
      }
    }

    public DateTime LastAccessDateTime
    {
      get
      {
        return m_header.LastAccessedDateTime;
      }

      set
      {
        if( m_header.LastAccessedDateTime != value )
        {
          m_header.LastAccessedDateTime = value;
          m_header.HasLastAccessDateTime = true;

          if( this.IsFolder )
          {
            // Folders with a non default date must be explicitly persisted.
            this.FolderPersistent = true;
          }

          RequiresUpdate();
        }
      }
    }

    /// <summary>
    /// Unlike the metadata setters, this setter and the pass-through setters below it store into
    /// the header without calling RequiresUpdate.
    /// </summary>
    public CompressionLevel CompressionLevel
    {
      get
      {
        return m_header.CompressionLevel;
      }
      set
      {
        m_header.CompressionLevel = value;
      }
    }

    /// <summary>
    /// The getter casts ZipCompressionMethod to CompressionMethod by value. The setter checks the
    /// feature license for Deflate64, BZip2/BWT and PPMd before storing the value.
    /// </summary>
    public CompressionMethod CompressionMethod
    {
      get
      {
        return (CompressionMethod)m_header.CompressionMethod;
      }
      set
      {
        switch( value )
        {
        case CompressionMethod.Deflated64:
          Licenser.VerifyLicense( FeatureID.Deflate64 );
          break;
        case CompressionMethod.BZip2:
        case CompressionMethod.BWT:
          Licenser.VerifyLicense( FeatureID.BZip2_BWT );
          break;
        case CompressionMethod.PPMd:
          Licenser.VerifyLicense( FeatureID.PPMd );
          break;
        }

        m_header.CompressionMethod = (ZipCompressionMethod)value;
      }
    }

    public uint Crc32
    {
      get
      {
        return m_header.Crc32;
      }
      set
      {
        m_header.Crc32 = value;
      }
    }

    public long CompressedSize
    {
      get
      {
        return m_header.CompressedSize;
      }
      set
      {
        m_header.CompressedSize = value;
      }
    }

    public long UncompressedSize
    {
      get
      {
        return m_header.UncompressedSize;
      }
      set
      {
        m_header.UncompressedSize = value;
      }
    }

    public ulong CompressedSizeUnsigned
    {
      get
      {
        return m_header.CompressedSizeUnsigned;
      }
      set
      {
        m_header.CompressedSizeUnsigned = value;
      }
    }

    public ulong UncompressedSizeUnsigned
    {
      get
      {
        return m_header.UncompressedSizeUnsigned;
      }
      set
      {
        m_header.UncompressedSizeUnsigned = value;
      }
    }

    public string FileComment
    {
      get
      {
        return m_header.FileComment;
      }
      set
      {
        if( m_header.FileComment != value )
        {
          m_header.FileComment = value;

          if( this.IsFolder )
          {
            // Folders with a non default comment must be explicitly persisted.
            this.FolderPersistent = true;
          }

          RequiresUpdate();
        }
      }
    }

    public bool Encrypted
    {
      get
      {
        return m_header.Encrypted;
      }
    }

    public EncryptionMethod EncryptionMethod
    {
      get
      {
        return m_header.EncryptionMethod;
      }
    }

    public int EncryptionStrength
    {
      get
      {
        return m_header.EncryptionStrength;
      }
    }

    /// <summary>
    /// Defaults to empty. A non-empty value makes OnPreparingWriteStream add encryption, and
    /// OpenWrite overwrites the value unless it opens storage only.
    /// </summary>
    public string EncryptionPassword
    {
      get
      {
        return m_encryptionPassword;
      }
      set
      {
        m_encryptionPassword = value;
      }
    }

    /// <summary>
    /// Defaults to true, and RequiresUpdate runs only on an actual change. For folders,
    /// IsPersistent combines this value with Exists.
    /// </summary>
    public bool FolderPersistent
    {
      get
      {
        return m_folderPersistent;
      }
      set
      {
        if( m_folderPersistent != value )
        {
          m_folderPersistent = value;

          RequiresUpdate();
        }
      }
    }

    /// <summary>
    /// The disk number where this item's local header is located.
    /// </summary>
    public uint DiskNumber
    {
      get
      {
        return m_header.LocalHeaderDisk;
      }
    }

    public ExtraHeaderList ExtraHeaders
    {
      get
      {
        return m_header.ExtraHeaders;
      }
    }

    // After an extra header is added or removed: the header's size is no longer known, and the item is rewritten.
    public void ExtraHeadersChanged()
    {
      m_header.KnowsHeaderSize = false;
      RequiresUpdate();
    }

    public bool LanguageEncoding
    {
      get
      {
        return m_header.LanguageEncoding;
      }
      set
      {
        m_header.LanguageEncoding = value;
      }
    }

    public bool UnicodeOnNonASCIIOnly
    {
      get
      {
        return m_header.UnicodeOnNonASCIIOnly;
      }
      set
      {
        m_header.UnicodeOnNonASCIIOnly = value;
      }
    }

    public bool HasLastAccessDateTime
    {
      get
      {
        return m_header.HasLastAccessDateTime;
      }
      set
      {
        m_header.HasLastAccessDateTime = value;
      }
    }

    public bool HasCreationDateTime
    {
      get
      {
        return m_header.HasCreationDateTime;
      }
      set
      {
        m_header.HasCreationDateTime = value;
      }
    }

    /// <summary>
    /// The unsafe-versions flag is stored on the header before the base open, so
    /// OnPreparingReadStream sees it when choosing the compression method. A CompressionException
    /// is wrapped together with the archive file, while an IOException is wrapped without it.
    /// </summary>
    public System.IO.Stream OpenRead( FileSystemEventsSession session, System.IO.FileShare share, string decryptionPassword, bool useUnsafeCompressionMethodVersions )
    {
      try
      {
        m_header.UseUnsafeCompressionMethodVersions = useUnsafeCompressionMethodVersions;

        return base.OpenRead( session, share, decryptionPassword );
      }
      catch( Compression.CompressionException exception )
      {
        throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile, exception );
      }
      catch( System.IO.IOException exception )
      {
        throw new ZipIOException( null, exception );
      }
    }

    /// <summary>
    /// Throws for folders. When openStorageStreamOnly is false, the header is reset and loaded with
    /// the requested settings before the base open. When it is true, the header keeps its current
    /// values and only the storage stream is opened.
    /// </summary>
    public System.IO.Stream OpenWrite( FileSystemEventsSession session, System.IO.FileShare share, bool create, AbstractFile sourceFileHint, bool openStorageStreamOnly, System.IO.Stream outputStream, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength, TextEncoding textEncoding, UnicodeUsagePolicy unicodeUsagePolicy, bool useUnsafeCompressionMethodVersions )
    {
      if( this.IsFolder )
        throw new FileSystemInternalException( "An unexpected attempt was made to open a folder for writing.", m_zipHandler.LastZipFile );

      if( !openStorageStreamOnly )
      {
        // This call may replace the method and level passed in before they are stored in the
        // header.
        Xceed.Compression.CompressedStream.WillUseCompression( ref compressionMethod, ref compressionLevel );

        // CRC and sizes start at zero because OnWritingToStream accumulates them as data flows.
        // The descriptor header flag is set for the written entry.
        m_header.HasDescriptorHeader = true;
        m_header.UncompressedSizeUnsigned = 0;
        m_header.CompressedSizeUnsigned = 0;
        m_header.Crc32 = 0;
        m_header.HasZip64ExtraHeader = false;
      }

      // Let the compression know the final expected size...
      if( ( sourceFileHint != null ) && !openStorageStreamOnly )
      {
        try
        {
          // A negative hinted size is ignored, and so is any exception raised while reading it.
          long sourceSize = sourceFileHint.Size;
          if( sourceSize >= 0 )
          {
            m_header.UncompressedSize = sourceSize;
          }
        }
        catch
        {
          // Ignore main file exceptions that may occur (eg: file locked enclosing ZIP).
        }
      }

      if( !openStorageStreamOnly )
      {
        this.EncryptionPassword = encryptionPassword;
        m_header.CompressionMethod = (ZipCompressionMethod)compressionMethod;
        m_header.CompressionLevel = compressionLevel;
        // An empty password means the entry is not encrypted. A null password is not accepted
        // here.
        m_header.Encrypted = ( encryptionPassword.Length != 0 );
        m_header.EncryptionMethod = encryptionMethod;
        m_header.EncryptionStrength = encryptionStrength;
        m_header.LanguageEncoding = ( textEncoding == TextEncoding.Unicode );
        m_header.UnicodeOnNonASCIIOnly = ( unicodeUsagePolicy == UnicodeUsagePolicy.NonASCIIOnly );
        m_header.UseLocalMachineOEMCodePageForFilenames = m_zipHandler.UseLocalMachineOEMCodePageForFilenames;
        m_header.UnknownCharacterFallbackConversion = m_zipHandler.UnknownCharacterFallbackConversion;
        m_header.UseUnsafeCompressionMethodVersions = useUnsafeCompressionMethodVersions;
      }

      Stream innerStream = base.OpenWrite( session, create, openStorageStreamOnly, outputStream );
      // Worked example: a 1000-byte source puts 1000 into UncompressedSize during base.OpenWrite.
      // The value is then reset to 0, and writes of 400 and 600 bytes bring it back to 1000
      // through OnWritingToStream.
      if( !openStorageStreamOnly )
      {
        // These sizes will be determined while writing to the stream and will
        // be persisted by the zip handler at this time.
        m_header.UncompressedSize = 0;
      }

      return innerStream;
    }

    /// <summary>
    /// Call this for each entry in central-directory order with the same EndHeader, which
    /// accumulates the offset, size and counts across calls. The disk number is read before the
    /// record is written, so a disk change during the write can be detected.
    /// </summary>
    public void WriteCentralHeader( ISpannedStorage storage, System.IO.Stream stream, EndHeader endHeader )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      if( endHeader == null )
        throw new ArgumentNullException( "endHeader" );

      int bytesWritten = 0;

      uint previousCentralHeaderDiskNumber = storage.CurrentDiskNumber;

      long position = m_header.WriteCentralHeader( stream, out bytesWritten );

      // A zero total means this is the first central record, so its position becomes the directory
      // offset and the current disk becomes the directory's disk.
      if( endHeader.CentralHeadersTotal == 0 )
      {
        // First central item.
        endHeader.CentralDirectoryOffset = position;
        endHeader.CentralDiskNumber = storage.CurrentDiskNumber;
      }
      else if( storage.CurrentDiskNumber != previousCentralHeaderDiskNumber )
      {
        // First central item is on the next disk.
        endHeader.CentralHeadersCurrentDisk = 0;
      }

      // Checked arithmetic makes an overflow of the size or either counter throw
      // OverflowException. Example: with 3 records on disk 0, if the 4th lands on disk 1,
      // CentralHeadersCurrentDisk is reset to 0 and then becomes 1, while CentralHeadersTotal
      // becomes 4.
      endHeader.CentralDirectorySize = checked( endHeader.CentralDirectorySize + (uint)bytesWritten );
      endHeader.CentralHeadersCurrentDisk = checked( endHeader.CentralHeadersCurrentDisk + 1 );
      endHeader.CentralHeadersTotal = checked( endHeader.CentralHeadersTotal + 1 );
    }

    /// <summary>
    /// An unset modification date (DateTime.MinValue) causes all three dates to be stamped with one
    /// shared current time. An item not created for immediate write clears HasDescriptorHeader,
    /// which OpenWrite sets again when it opens data for writing.
    /// </summary>
    protected override void OnCreated( bool createdForImmediateWrite )
    {
      if( this.LastModifiedDateTime == DateTime.MinValue )
      {
        DateTime now = DateTime.Now;

        m_header.LastModifiedDateTime = now;
        m_header.CreationDateTime = now;
        m_header.LastAccessedDateTime = now;
      }

      if( !createdForImmediateWrite )
      {
        m_header.HasDescriptorHeader = false;
      }

      base.OnCreated( createdForImmediateWrite );
    }

    protected override void OnDeleted()
    {
      base.OnDeleted();
    }

    protected override bool IsPersistent()
    {
      // A folder is persistent only if it exists and is marked as persistent.
      if( !this.IsFolder )
        return base.IsPersistent();

      return this.Exists && this.FolderPersistent;
    }

    private void OnReadingFromStreamEvent( object sender, DataNotifyStreamArgs args )
    {
    }

    protected override void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
    {
      this.OnWritingToStream( stream, args, false );
    }

    /// <summary>
    /// Each written chunk of uncompressed data extends the running CRC-32, seeded with the current
    /// header value, and adds to the uncompressed size. Chunks whose context has
    /// OpenPhysicalMediaOnly are not counted. args.UserData must be a NotifyStreamWriteContext.
    /// </summary>
    private void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args, bool cannotIgnore )
    {
      NotifyStreamWriteContext notifyStreamWriteContext = (NotifyStreamWriteContext)args.UserData;
      if( !notifyStreamWriteContext.OpenPhysicalMediaOnly )
      {
        ItemHeader header = m_header;

        if( !header.Encrypted || ( header.EncryptionMethod != EncryptionMethod.WinZipAes ) )
        {
          // Update the CRC32 unless AES encryption is used, since it provides its own integrity check.
          header.Crc32 = ChecksumStream.CalculateCrc32( args.Buffer, args.Offset, args.Count, header.Crc32 );          
        }

        // Be sure to handle 64 bit file size adequatly.
        header.UncompressedSize = checked( header.UncompressedSize + args.Count );
      }
    }

    /// <summary>
    /// TouchFile is set back to true only when data went to the archive, so a later
    /// Compatible-encrypted write stamps fresh dates.
    /// </summary>
    protected override void OnClosingWriteStream( NotifyStream stream, StorageItemHandler.NotifyStreamWriteContext notifyStreamWriteContext )
    {
      // Don't touch the file if the data was not physically written to the actual archive file. 
      if( !notifyStreamWriteContext.OpenPhysicalMediaOnly )
      {
        this.TouchFile = true;
      }
    }

    private bool m_isRootFolder;

    private ZipHandler m_zipHandler;
    private ItemHeader m_header;

    /// <summary>
    /// Files keep true. Folders get their value from the constructor or from the setters.
    /// </summary>
    private bool m_folderPersistent = true;

    private string m_copyTemplate = string.Empty;

    // Should the last modified date time be updated to NOW on file write ?
    private bool m_touchFile = true;

    private string m_encryptionPassword = string.Empty;
  }

  /// <summary>
  /// Binds the generic token base to ZipItemHandler and adds no behavior.
  /// </summary>
  internal sealed class ZipItemHandlerToken : StorageItemHandlerToken<ZipItemHandler>
  {
    public ZipItemHandlerToken( ZipItemHandler itemHandler )
      : base( itemHandler )
    {
    }
  }
}
