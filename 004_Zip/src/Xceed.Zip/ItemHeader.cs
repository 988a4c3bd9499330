/*
 * Models one ZIP entry's header and converts it to and from the ZIP byte layout: the central
 * directory record, the local file header and the data descriptor. Readers call ReadCentralHeader
 * first and then ReadLocalHeader. That second call either checks the local header against the
 * central values or, when Streaming is set, fills the entry from it. Writers emit the local header
 * and the optional descriptor through the StorageItem overrides, and the central record
 * separately. Text encoding for names and comments comes from GetEffectiveTextEncoding, driven by
 * the LanguageEncoding bit and the options packed in m_flags. Extra fields are parsed and written
 * by ExtraHeader objects, which share one TransientData scratch object per header read or write.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Compression;
using Xceed.Utils.Paths;
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  /// <summary>
  /// A StorageItem holding one zip entry's header fields. Reading and writing headers changes its
  /// general bit flags, versions and the KnowsHeaderSize cache as side effects, so property setters
  /// and the read and write calls are not independent of each other.
  /// </summary>
  internal class ItemHeader : StorageItem
  {
    /// <summary>
    /// Bits of m_flags. The low byte (MaskUnknownCharacterFallback) holds a whole byte value rather
    /// than a flag, so every boolean mask sits at 0x100 or above.
    /// </summary>
    private const uint MaskKnowsHeaderSize				= 0x00002000;
    private const uint MaskCanChangeDates					= 0x00001000;
    private const uint MaskStreaming							= 0x00000800;
    private const uint MaskHasZip64ExtraHeader		= 0x00000400;
    private const uint MaskUnicodeOnNonASCIIOnly	= 0x00000200;
    private const uint MaskUseLocalMachineOEMCodePageForFilenames   = 0x00000100;
    private const uint MaskUnknownCharacterFallback = 0x000000ff;
    private const uint MaskHasLastAccessDateTime  = 0x00008000;
    private const uint MaskHasCreationDateTime    = 0x00004000;
    private const uint MaskUseUnsafeCompressionMethodVersions = 0x00010000;
    
    /// <summary>
    /// Record signatures, written by BinaryWriter as little-endian uints at the start of each
    /// record.
    /// </summary>
    public const uint    CentralSignature          = 0x02014b50;
    public const uint    LocalSignature            = 0x04034b50;
    public const uint    DescriptorSignature       = 0x08074b50;
    
    /// <summary>
    /// These match what WriteDescriptorHeader produces: 4 signature + 4 CRC + 4 + 4 sizes = 16
    /// bytes, and with 8-byte sizes 4 + 4 + 8 + 8 = 24 bytes.
    /// </summary>
    public const uint    DescriptorHeaderSize			= 16; // 0x00000010
    public const uint    Zip64DescriptorHeaderSize = 24; // 0x00000018
    
    private static readonly string DirectorySeparatorString = Xceed.Utils.Paths.Path.DirectorySeparatorString;
    
    /// <summary>
    /// Defaults for a new entry only; WriteLocalHeader recomputes VersionNeeded on every write, and
    /// for some methods VersionMadeBy too.
    /// </summary>
    private ZipVersionField m_versionMadeBy  = ZipVersionField.VerZip64;
    private ZipVersionField m_versionNeeded  = ZipVersionField.VerRecent;
    /// <summary>
    /// New entries start with the descriptor bit set, so CurrentFooterSize is nonzero and
    /// WriteFooter emits a descriptor unless a caller clears the bit.
    /// </summary>
    private ZipGeneralBitFlags m_generalBitFlags          = ZipGeneralBitFlags.DescriptorHeader;
    
    private ZipCompressionMethod m_compressionMethod      = ZipCompressionMethod.Stored;
		
    private CompressionLevel m_compressionLevel = CompressionLevel.Normal;

    private uint  m_crc32                                 = 0;
    /// <summary>
    /// Sizes are kept unsigned so Zip64 values fit; the long properties cast to and from these
    /// fields, and the Unsigned properties expose them directly.
    /// </summary>
    private ulong m_compressedSize                        = 0;
    private ulong m_uncompressedSize											= 0;

    private ZipInternalFlags m_internalFileAttribs          = ZipInternalFlags.None;
    private ZipDOSAttributes m_externalFileAttribs;
    
    private uint m_diskNumberStart                        = 0; 
    /// <summary>
    /// Offset of this entry's local header. WriteHeader fills it from Location and
    /// ReadCentralHeader fills it from the central record; WriteCentralHeader writes it clamped by
    /// SafeUInt32.
    /// </summary>
    private ulong m_localHeaderOffset											= 0;


    /// <summary>
    /// DateTime.MinValue means no date; WriteLocalHeader then writes zero for both the DOS time and
    /// the DOS date.
    /// </summary>
    private DateTime m_lastModifiedDateTime							  = DateTime.MinValue;
    private DateTime m_lastAccessedDateTime								= DateTime.MinValue;
    private DateTime m_creationDateTime										= DateTime.MinValue;
    
    /// <summary>
    /// Raw DOS time from the last header read, or the value cached by OriginalEncryptionKey. Under
    /// Compatible encryption it replaces the computed DOS time when either header is written.
    /// </summary>
    private ushort? m_originalLastModFileTime = null;

    private string m_fileName														= string.Empty;
    private ExtraHeaderList m_extraHeaders							= null;
    private string m_fileComment												= string.Empty;
    
    /// <summary>
    /// Packed state: the boolean options from the Mask constants in bits 8 and up, and the fallback
    /// conversion byte in bits 0–7.
    /// </summary>
    private uint m_flags;
    
    /// <summary>
    /// With an empty name, no default extra headers are added.
    /// </summary>
    public ItemHeader()
      : this( string.Empty )
    {
    }

    // New
    public ItemHeader( string filename )
      : this( filename, null )
    {
    }

    // New
    public ItemHeader( string filename, ExtraHeaderList extraHeaders )
    {
      // A caller-supplied list is used as is, and it also receives the default headers below.
      if( extraHeaders == null )
        extraHeaders = new ExtraHeaderList();

      m_extraHeaders = extraHeaders;

      m_fileName = filename;
      // filename must not be null, because EndsWith is called on it. A trailing separator sets the
      // Directory bit through IsFolder.
      this.IsFolder = filename.EndsWith( DirectorySeparatorString );
      m_originalLastModFileTime = null;

      // Each default extra header is instantiated for this item. An empty name skips them, so the
      // parameterless constructor starts with an empty list.
      if( !string.IsNullOrEmpty( filename ) )
      {
        foreach( ExtraHeader extraHeader in ZipHandler.DefaultExtraHeaders )
        {
          m_extraHeaders.Add( extraHeader.CreateInstance( this ) );
        }
      }

      // 0x113f = MaskCanChangeDates (0x1000) | MaskUseLocalMachineOEMCodePageForFilenames (0x100)
      // | fallback byte 0x3f, which is 63, the same value the read methods pass as fallback.
      // KnowsHeaderSize, Streaming, the Zip64 flag and the date-presence flags all start cleared.
      m_flags = 0x0000113f;
    }

#region StorageItem implementation

    /// <summary>
    /// After WriteHeader has run, this returns the stored Location.HeaderSize. Any setter that
    /// clears KnowsHeaderSize (file name, comment, Zip64 or date-presence flags) forces a fresh
    /// measurement by a trial write.
    /// </summary>
    public override long CurrentHeaderSize
    {
      get
      {
        if( this.KnowsHeaderSize )
          return this.Location.HeaderSize;
        else
        {
          IZipHeaderManager zipHeaderManager = ZipHandler.ZipHeaderManager;
          ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = zipHeaderManager.ZipHeaderBinaryWriterCache;
          TransientDataCache TransientDataCache = zipHeaderManager.TransientDataCache;

          BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
          TransientData textData = TransientDataCache.AcquireObject();

          try
          {
            // WriteLocalHeader changes GeneralBitFlags, the versions and LanguageEncoding, so the
            // trial write goes to a copy. MemberwiseClone is shallow, so the copy still shares the
            // ExtraHeaders list and its objects.
            ItemHeader clone = this.Clone();

            Stream stream = writer.BaseStream;

            // The pooled writer's stream may not be at position 0, so the size is the position
            // difference; checked throws if it exceeds int.
            long oldStreamPos = stream.Position;
            clone.WriteLocalHeader( writer, textData, ZipHandler.AvailableExtraHeaders );

            return checked( ( int )( stream.Position - oldStreamPos ) );
          }
          finally
          {
            // Both pooled objects are returned in finally, even if the trial write throws.
            TransientDataCache.ReleaseObject( textData );
            ZipHeaderBinaryWriterCache.ReleaseObject( writer );
          }
        }
      }
    }

    /// <summary>
    /// Descriptor length: 16 bytes, or 24 when HasZip64ExtraHeader is set, and 0 without the
    /// descriptor bit. Only the Zip64 flag is checked here, not the sizes.
    /// </summary>
    public override long CurrentFooterSize
    {
      get
      {
        if( this.HasDescriptorHeader )
        {
          if( !this.HasZip64ExtraHeader )
            return DescriptorHeaderSize;
          else
            return Zip64DescriptorHeaderSize;
        }
        else
          return 0;
      }
    }

    public override string FullName
    {
      get
      {
        return this.FileName;
      }

      set
      {
        this.FileName = value;
      }
    }

    /// <summary>
    /// WriteHeader copies Location's disk and offset into LocalHeaderDisk and LocalHeaderOffset, so
    /// a moved item needs those values recomputed.
    /// </summary>
    public override bool RequiresUpdateOnMove
    {
      get { return true; }
    }

    /// <summary>
    /// Reads only the central record. The reader must sit just past the signature, since
    /// ReadCentralHeader starts at "version made by". Location.Offset is pointed at the local
    /// header so the entry's data can be found later. The return value is a fixed 4 bytes, whatever
    /// the record's length.
    /// </summary>
    public override long ReadHeader( ReadItemsSession readItemsSession, Stream source )
    {
      BinaryReader reader = ( readItemsSession as ZipReadItemsSession ).BinaryReader;

      this.ReadCentralHeader( reader );
      this.Location.Offset = this.LocalHeaderOffset;
      long bytesRead = 4;
      this.State = StorageItemState.UpToDate;

      return bytesRead;
    }

    public override uint DiskNumber()
    {
      return this.m_diskNumberStart;
    }

    /// <summary>
    /// Reads nothing; it reports the compressed data length so the caller can skip that many bytes.
    /// </summary>
    public override long SkipData( ReadItemsSession readItemsSession, Stream source )
    {
      return this.CompressedSize;
    }

    /// <summary>
    /// Disk and offset are captured before writing so the central record written later points at
    /// this local header. The item becomes UpToDate here only when there is no descriptor;
    /// otherwise WriteFooter completes it. KnowsHeaderSize is set last, so CurrentHeaderSize then
    /// returns the stored size.
    /// </summary>
    public override long WriteHeader( Stream dest )
    {
      this.LocalHeaderDisk = this.Location.DiskNumber;
      this.LocalHeaderOffset = this.Location.Offset;
      int bytesWritten; this.WriteLocalHeader( dest, out bytesWritten );

      long footerSize = this.CurrentFooterSize;

      if( footerSize == 0 )
        this.State = StorageItemState.UpToDate;

      this.Location.FooterSize = footerSize;
      this.KnowsHeaderSize = true;
      return bytesWritten;
    }

    /// <summary>
    /// Emits a descriptor only when the descriptor bit is set, and returns 0 otherwise.
    /// </summary>
    public override long WriteFooter( Stream dest )
    {
      int bytesWritten = 0;

      if( this.HasDescriptorHeader )
      {
        this.WriteDescriptorHeader( dest, out bytesWritten );
        this.State = StorageItemState.UpToDate;
      }

      return bytesWritten;
    }

#endregion

#region Clone

    /// <summary>
    /// Shallow copy: reference fields such as ExtraHeaders are shared with the original.
    /// </summary>
    public ItemHeader Clone()
    {
      return ( ItemHeader )this.MemberwiseClone();
    }

#endregion
    
#region Public Properties

    public ZipVersionField VersionMadeBy
    {
      get
      {
        return m_versionMadeBy;
      }

      set
      {
        m_versionMadeBy = value;
      }
    }

    public ZipVersionField VersionNeeded
    {
      get
      {
        return m_versionNeeded;
      }

      set
      {
        m_versionNeeded = value;
      }
    }

    public ZipGeneralBitFlags GeneralBitFlags
    {
      get
      {
        return m_generalBitFlags;
      }

      set
      {
        m_generalBitFlags = value;
      }
    }

    public ZipCompressionMethod CompressionMethod
    {
      get
      {
        return m_compressionMethod;
      }

      set
      {
        m_compressionMethod = value;		
      }
    }

    public CompressionLevel CompressionLevel
    {
      get
      {
        return m_compressionLevel;
      }

      set
      {
        m_compressionLevel = value;
      }
    }

    public ZipInternalFlags InternalFileAttribs
    {
      get
      {
        return m_internalFileAttribs;
      }

      set
      {
        m_internalFileAttribs = value;
      }
    }

    public ZipDOSAttributes ExternalFileAttribs
    {
      get
      {
        return m_externalFileAttribs;
      }

      set
      {
        m_externalFileAttribs = value;
      }
    }

    /// <summary>
    /// The three date setters silently drop values while CanChangeDates is clear. ReadExtraHeaders
    /// sets that flag to true around its parsing.
    /// </summary>
    public DateTime LastModifiedDateTime
    {
      get
      {
        return m_lastModifiedDateTime;
      }

      set
      {
        if( this.CanChangeDates )
          m_lastModifiedDateTime = value;
      }
    }

    public DateTime LastAccessedDateTime
    {
      get
      {
        return m_lastAccessedDateTime;
      }

      set
      {
        if( this.CanChangeDates )
          m_lastAccessedDateTime = value;
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        return m_creationDateTime;
      }

      set
      {
        if( this.CanChangeDates )
          m_creationDateTime = value;
      }
    }

    /// <summary>
    /// Gate for the three date setters, stored in m_flags.
    /// </summary>
    public bool CanChangeDates
    {
      get
      {
        return ( m_flags & MaskCanChangeDates ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskCanChangeDates;
        else
          m_flags &= ~MaskCanChangeDates;
      }
    }

    /// <summary>
    /// When set, ReadLocalHeader copies the local header's values onto this item, and
    /// ReadExtraHeaders stores every parsed extra header. ReadDescriptorHeader returns true on a
    /// mismatch only in this mode.
    /// </summary>
    public bool Streaming
    {
      get
      {
        return ( m_flags & MaskStreaming ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskStreaming;
        else
          m_flags &= ~MaskStreaming;
      }
    }

    /// <summary>
    /// Changes the header layout (VerZip64, descriptor width), so the cached header size is
    /// invalidated.
    /// </summary>
    public bool HasZip64ExtraHeader
    {
      get
      {
        return ( m_flags & MaskHasZip64ExtraHeader ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskHasZip64ExtraHeader;
        else
          m_flags &= ~MaskHasZip64ExtraHeader;

        this.KnowsHeaderSize = false;
      }
    }

    public uint Crc32
    {
      get
      {
        return m_crc32;
      }

      set
      {
        m_crc32 = value;
      }
    }

    /// <summary>
    /// Signed view of m_compressedSize; CompressedSizeUnsigned reads and writes the same field.
    /// </summary>
    public long CompressedSize
    {
      get
      {
        return ( long )m_compressedSize;
      }

      set
      {
        m_compressedSize = ( ulong )value;
      }
    }

    public ulong CompressedSizeUnsigned
    {
      get
      {
        return m_compressedSize;
      }

      set
      {
        m_compressedSize = value;
      }
    }

    public long UncompressedSize
    {
      get
      {
        return ( long )m_uncompressedSize;
      }

      set
      {
        m_uncompressedSize = ( ulong )value;
      }
    }

    public ulong UncompressedSizeUnsigned
    {
      get
      {
        return m_uncompressedSize;
      }

      set
      {
        m_uncompressedSize = value;
      }
    }

    public uint LocalHeaderDisk
    {
      get
      {
        return m_diskNumberStart;
      }

      set
      {
        m_diskNumberStart = value;
      }
    }

    /// <summary>
    /// Signed view of m_localHeaderOffset; LocalHeaderOffsetUnsigned shares the field.
    /// </summary>
    public long LocalHeaderOffset
    {
      get
      {
        return ( long )m_localHeaderOffset;
      }

      set
      {
        m_localHeaderOffset = ( ulong )value;
      }
    }

    public ulong LocalHeaderOffsetUnsigned
    {
      get
      {
        return m_localHeaderOffset;
      }

      set
      {
        m_localHeaderOffset = value;
      }
    }

    /// <summary>
    /// Holds the internal form produced by FixFilename on read; both header writers convert it back
    /// with UnfixFilename. Changing it invalidates the cached header size.
    /// </summary>
    public string FileName
    {
      get
      {
        return m_fileName;
      }

      set
      {
        m_fileName = value;
        this.KnowsHeaderSize = false;
      }
    }

    /// <summary>
    /// No setter: the list chosen by the constructor stays with the item, and ReadCentralHeader
    /// clears and refills it.
    /// </summary>
    public ExtraHeaderList ExtraHeaders
    {
      get
      {
        return m_extraHeaders;
      }
    }

    public string FileComment
    {
      get
      {
        return m_fileComment;
      }

      set
      {
        m_fileComment = value;
        this.KnowsHeaderSize = false;
      }
    }

    /// <summary>
    /// Bit in GeneralBitFlags. Combined with EncryptionMethod.WinZipAes, it makes both header
    /// writers record WinZipAES as the method instead of CompressionMethod.
    /// </summary>
    public bool Encrypted
    {
      get
      {
        return ( m_generalBitFlags & ZipGeneralBitFlags.Encrypted ) != 0;
      }

      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.Encrypted;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.Encrypted;
      }
    }

    /// <summary>
    /// Also decides the footer size and whether WriteLocalHeader writes zero in the size fields.
    /// </summary>
    public bool HasDescriptorHeader
    {
      get
      {
        return ( m_generalBitFlags & ZipGeneralBitFlags.DescriptorHeader ) != 0;
      }

      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.DescriptorHeader;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.DescriptorHeader;
      }
    }

    /// <summary>
    /// When set, GetEffectiveTextEncoding may choose UTF-8; both header writers clear it when the
    /// chosen encoding is not the UTF-8 one.
    /// </summary>
    public bool LanguageEncoding
    {
      get
      {
        return ( m_generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) != 0;
      }

      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.LanguageEncoding;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.LanguageEncoding;
      }
    }

    public bool IsTextFile
    {
      get
      {
        return ( m_internalFileAttribs & ZipInternalFlags.TextFile ) != 0;
      }

      set
      {
        if( value )
          m_internalFileAttribs |= ZipInternalFlags.TextFile;
        else
          m_internalFileAttribs &= ~ZipInternalFlags.TextFile;
      }
    }

    /// <summary>
    /// Directory bit of the external DOS attributes; the constructor and both header readers set it
    /// for names ending in a separator.
    /// </summary>
    public bool IsFolder
    {
      get
      {
        return ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0;
      }

      set
      {
        if( value )
          m_externalFileAttribs |= ZipDOSAttributes.Directory;
        else
          m_externalFileAttribs &= ~ZipDOSAttributes.Directory;
      }
    }

		
    /// <summary>
    /// Maps six DOS bits to System.IO.FileAttributes. When none of them is set, it returns
    /// FileAttributes.Normal instead of 0.
    /// </summary>
    public FileAttributes FileAttributes
    {
      get
      {
        FileAttributes attributes = ( FileAttributes )0;

        if( ( m_externalFileAttribs & ZipDOSAttributes.ReadOnly ) != 0 )
          attributes |= FileAttributes.ReadOnly;

        if( ( m_externalFileAttribs & ZipDOSAttributes.Hidden ) != 0 )
          attributes |= FileAttributes.Hidden;

        if( ( m_externalFileAttribs & ZipDOSAttributes.System ) != 0 )
          attributes |= FileAttributes.System;

        if( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 )
          attributes |= FileAttributes.Directory;

        if( ( m_externalFileAttribs & ZipDOSAttributes.Archive ) != 0 )
          attributes |= FileAttributes.Archive;

        if( ( m_externalFileAttribs & ZipDOSAttributes.Compressed ) != 0 )
          attributes |= FileAttributes.Compressed;

        if( attributes == 0 )
          return FileAttributes.Normal;

        return attributes;
      }

      // Only the low 16 bits of the external attributes are replaced; the high 16 bits are kept.
      // For example, ReadOnly|Directory sets those two DOS bits on top of ZipDOSAttributes.Normal
      // and clears Hidden, System, Archive and Compressed.
      set
      {
        ZipDOSAttributes attributes = ZipDOSAttributes.Normal;

        if( ( value & FileAttributes.ReadOnly ) != 0 )
          attributes |= ZipDOSAttributes.ReadOnly;

        if( ( value & FileAttributes.Hidden ) != 0 )
          attributes |= ZipDOSAttributes.Hidden;

        if( ( value & FileAttributes.System ) != 0 )
          attributes |= ZipDOSAttributes.System;

        if( ( value & FileAttributes.Directory ) != 0 )
          attributes |= ZipDOSAttributes.Directory;

        if( ( value & FileAttributes.Archive ) != 0 )
          attributes |= ZipDOSAttributes.Archive;

        if( ( value & FileAttributes.Compressed ) != 0 )
          attributes |= ZipDOSAttributes.Compressed;

        m_externalFileAttribs &= unchecked( ( ZipDOSAttributes )0xffff0000 );
        m_externalFileAttribs |= attributes;
      }
    }

    /// <summary>
    /// DOS time part of the modification date, recomputed on every call with no caching.
    /// </summary>
    public ushort EncryptionKey
    {
      get
      {
        ushort dosTime; 
        ushort dosDate;
        Xceed.Utils.Dates.Dates.ToDosDateTime( m_lastModifiedDateTime, out dosDate, out dosTime );
        return dosTime;
      }
    }

    /// <summary>
    /// Prefers a DOS time stored from a read header or set by a caller. Otherwise it converts
    /// LastModifiedDateTime once and caches the result. If the conversion throws, it returns 0 and
    /// leaves the cache empty, so the next call tries again.
    /// </summary>
    public ushort OriginalEncryptionKey
    {
      get
      {
        ushort originalFileTime;

        if( m_originalLastModFileTime != null )
          originalFileTime = ( ushort )m_originalLastModFileTime;
        else
        {
          try
          {
            ushort dosTime;
            ushort dosDate;
            Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out dosDate, out dosTime );
            originalFileTime = dosTime;
            m_originalLastModFileTime = originalFileTime;
          }
          catch( Exception )
          {
            originalFileTime = 0;
          }
        }

        return originalFileTime;
      }

      set
      {
        m_originalLastModFileTime = value;
      }
    }

    private EncryptionMethod m_encryptionMethod = EncryptionMethod.Compatible;

    public EncryptionMethod EncryptionMethod
    {
      get
      {
        return ( m_encryptionMethod );
      }
      set
      {
        m_encryptionMethod = value;
      }
    }

    private int m_encryptionStrength = 256;

    public int EncryptionStrength
    {
      get
      {
        return ( m_encryptionStrength );
      }
      set
      {
        m_encryptionStrength = value;
      }
    }

    private short m_encryptionVendorVersion = 2;

    public short EncryptionVendorVersion
    {
      get
      {
        return ( m_encryptionVendorVersion );
      }
      set
      {
        m_encryptionVendorVersion = value;
      }
    }

    /// <summary>
    /// When set, the header writers scan the name and comment for characters at or above 128, and
    /// UTF-8 is chosen only if one is found.
    /// </summary>
    public bool UnicodeOnNonASCIIOnly
    {
      get
      {
        return ( m_flags & MaskUnicodeOnNonASCIIOnly ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskUnicodeOnNonASCIIOnly;
        else
          m_flags &= ~MaskUnicodeOnNonASCIIOnly;
      }
    }

    /// <summary>
    /// Reuses the MaxCompLevel bit of the level field. The setter clears the whole field, using
    /// LowestCompLevel as the mask, before optionally setting the bit. WriteLocalHeader rewrites
    /// the field only for Deflated and Deflated64.
    /// </summary>
    public bool UsesLZMAEndOfStreamMarker
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.MaxCompLevel ) != 0 );
      }

      set
      {
        m_generalBitFlags &= ~ZipGeneralBitFlags.LowestCompLevel;
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.MaxCompLevel;
      }
    }

    /// <summary>
    /// Chooses the local machine OEM code page over code page 437 when the LanguageEncoding bit is
    /// clear.
    /// </summary>
    public bool UseLocalMachineOEMCodePageForFilenames
    {
      get
      {
        return ( m_flags & MaskUseLocalMachineOEMCodePageForFilenames ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskUseLocalMachineOEMCodePageForFilenames;
        else
          m_flags &= ~MaskUseLocalMachineOEMCodePageForFilenames;
      }
    }
    
    /// <summary>
    /// Byte in bits 0–7 of m_flags. The setter clears the old byte before OR-ing in the new one:
    /// 0x113f with value 0x20 gives 0x1100 | 0x20 = 0x1120.
    /// </summary>
    public byte UnknownCharacterFallbackConversion
    {
      get
      {
        return ( byte )m_flags;
      }

      set
      {
        m_flags &= ~MaskUnknownCharacterFallback;
        m_flags |= value;
      }
    }
    
    /// <summary>
    /// True after WriteHeader, meaning Location.HeaderSize is current. Setters that change the
    /// header's length clear it.
    /// </summary>
    public bool KnowsHeaderSize
    {
      get
      {
        return ( m_flags & MaskKnowsHeaderSize ) != 0;
      }
      
      set
      {
        if( value )
          m_flags |= MaskKnowsHeaderSize;
        else
          m_flags &= ~MaskKnowsHeaderSize;
      }
    }
    
    /// <summary>
    /// Clears KnowsHeaderSize, so the next CurrentHeaderSize call measures the header again.
    /// </summary>
    public bool HasLastAccessDateTime
    {
      get
      {
        return ( m_flags & MaskHasLastAccessDateTime ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskHasLastAccessDateTime;
        else
          m_flags &= ~MaskHasLastAccessDateTime;

        this.KnowsHeaderSize = false;
      }
    }
    
    /// <summary>
    /// Like HasLastAccessDateTime, changing this drops the cached header size.
    /// </summary>
    public bool HasCreationDateTime
    {
      get
      {
        return ( m_flags & MaskHasCreationDateTime ) != 0;
      }

      set
      {
        if( value )
          m_flags |= MaskHasCreationDateTime;
        else
          m_flags &= ~MaskHasCreationDateTime;

        this.KnowsHeaderSize = false;
      }
    }
    
    public bool UseUnsafeCompressionMethodVersions
		{
			get
			{
				return ( m_flags & MaskUseUnsafeCompressionMethodVersions ) != 0;
			}

			set
			{
				if( value )
					m_flags |= MaskUseUnsafeCompressionMethodVersions;
				else
					m_flags &= ~MaskUseUnsafeCompressionMethodVersions;
			}
		}
    
#endregion Public Properties

    /// <summary>
    /// Converts a stored name to the internal form: '/' becomes the separator, and a separator is
    /// put in front. A name already starting with a separator gets separator plus "." in front.
    /// With a backslash separator: "a/b" becomes "\a\b", and "/x" becomes "\x" and then "\.\x".
    /// </summary>
    public static string FixFilename( string filename )
    {
      filename = filename.Replace( '/', Xceed.Utils.Paths.Path.DirectorySeparatorChar );

      if( filename.StartsWith( DirectorySeparatorString ) )
        return DirectorySeparatorString + "." + filename;
      else
        return DirectorySeparatorString + filename;
    }

    /// <summary>
    /// Drops one leading separator and turns the remaining separators into '/'. With a backslash
    /// separator, "\a\b" becomes "a/b".
    /// </summary>
    public static string UnfixFilename( string filename )
    {
      if( filename.StartsWith( DirectorySeparatorString ) )
        return filename.Substring( 1 ).Replace( Xceed.Utils.Paths.Path.DirectorySeparatorChar, '/' );
      else
        return filename.Replace( Xceed.Utils.Paths.Path.DirectorySeparatorChar, '/' );
    }

    /// <summary>
    /// Clamps to 0xffffffff, the value a 32-bit field carries when the real size or offset does not
    /// fit. For example, 5_000_000_000 becomes 0xffffffff and 4096 stays 4096.
    /// </summary>
    public static uint SafeUInt32( long value )
    {
      if( value > 0xffffffffL )
        return 0xffffffff;
      else
        return ( uint )value;
    }

    public static uint SafeUInt32( ulong value )
    {
      if( value > 0xffffffffL )
        return 0xffffffff;
      else
        return ( uint )value;
    }

    /// <summary>
    /// Same clamp for 16-bit fields: a disk number of 70000 becomes 65535.
    /// </summary>
    public static ushort SafeUInt16( long value )
    {
      if( value > 0xffffL )
        return 0xffff;
      else
        return ( ushort )value;
    }

    public static ushort SafeUInt16( ulong value )
    {
      if( value > 0xffffL )
        return 0xffff;
      else
        return ( ushort )value;
    }

    public static ushort SafeUInt16( uint value )
    {
      if( value > 0xffff )
        return 0xffff;
      else
        return ( ushort )value;
    }

    /// <summary>
    /// Recovers a level from the flag bits, which carry one only for the Deflate methods. Stored
    /// maps to NoCompression and every other method to Normal. Both the Lowest and Low bit patterns
    /// map to Lowest, so a read Low value is written back by ToZipGeneralBitFlags as the
    /// LowestCompLevel pattern.
    /// </summary>
    public static CompressionLevel ToCompressionLevel(
      ZipCompressionMethod compressionMethod,
      ZipGeneralBitFlags generalBitFlags )
    {
      switch( compressionMethod )
      {
        case ZipCompressionMethod.Stored:
          return CompressionLevel.NoCompression;
        case ZipCompressionMethod.Deflated:
        case ZipCompressionMethod.Deflated64:
          switch( generalBitFlags & ZipGeneralBitFlags.LowestCompLevel )
          {
            case ZipGeneralBitFlags.LowestCompLevel:
              return CompressionLevel.Lowest;
            case ZipGeneralBitFlags.LowCompLevel:
              return CompressionLevel.Lowest;
            case ZipGeneralBitFlags.MaxCompLevel:
              return CompressionLevel.Highest;
            default:
              return CompressionLevel.Normal;
          }
        default:
          return CompressionLevel.Normal;
      }
    }

    /// <summary>
    /// For the Deflate methods only, it clears the level field and sets it from the level's range:
    /// at or above Highest gives Max, Normal up to Highest gives Normal, strictly between Lowest
    /// and Normal gives Low, and anything else gives Lowest. Other methods return the flags
    /// unchanged. The comparisons rely on the ordering of the CompressionLevel values.
    /// </summary>
    public static ZipGeneralBitFlags ToZipGeneralBitFlags(
      ZipGeneralBitFlags generalBitFlags,
      CompressionLevel compressionLevel,
      ZipCompressionMethod compressionMethod )
    {
      if( ( compressionMethod == ZipCompressionMethod.Deflated )
        || ( compressionMethod == ZipCompressionMethod.Deflated64 ) )
      {
        // Clean lower bits.
        generalBitFlags &= ~ZipGeneralBitFlags.LowestCompLevel;

        if( compressionLevel >= CompressionLevel.Highest )
          generalBitFlags |= ZipGeneralBitFlags.MaxCompLevel;
        else if( compressionLevel < CompressionLevel.Highest
          && compressionLevel >= CompressionLevel.Normal )
          generalBitFlags |= ZipGeneralBitFlags.NormalCompLevel;
        else if( compressionLevel < CompressionLevel.Normal
          && compressionLevel > CompressionLevel.Lowest )
          generalBitFlags |= ZipGeneralBitFlags.LowCompLevel;
        else
          generalBitFlags |= ZipGeneralBitFlags.LowestCompLevel;
      }

      return generalBitFlags;
    }

    /// <summary>
    /// Parses with the global ZipHandler.AvailableExtraHeaders.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader )
    {
      return this.ReadCentralHeader( reader, ZipHandler.AvailableExtraHeaders );
    }

    /// <summary>
    /// Reads the central record's fields in file order. It resets the comment and extra headers,
    /// fills the name, extra headers and comment, and records the raw DOS time.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      // Central File Header GA X5.9-2.3.2

      if( reader == null )
        throw new ArgumentNullException( "reader" );

      // 42 is the fixed part read after the signature: 12 bytes for versions, flags, method, time
      // and date; 12 for CRC and sizes; 6 for the three lengths; and 2 + 2 + 4 + 4 for disk,
      // attributes and offset. The name and extra lengths are added below, but not the comment
      // length.
      long bytesRead = 4 + 38;

      this.VersionMadeBy = ( ZipVersionField )reader.ReadUInt16();
      this.VersionNeeded = ( ZipVersionField )reader.ReadUInt16();
      this.GeneralBitFlags = ( ZipGeneralBitFlags )reader.ReadUInt16();
      this.CompressionMethod = ( ZipCompressionMethod )reader.ReadUInt16();
      // The level is derived only after both the method and the flags are set, because it reads
      // both.
      this.CompressionLevel = ToCompressionLevel( m_compressionMethod, m_generalBitFlags );
      ushort lastModFileTime = reader.ReadUInt16();
      ushort lastModFileDate = reader.ReadUInt16();

      // An invalid DOS date is ignored and the previous date kept. The setter also drops the value
      // while CanChangeDates is clear.
      try
      {
        this.LastModifiedDateTime = Xceed.Utils.Dates.Dates.FromDosDateTime( lastModFileDate, lastModFileTime );
      }
      catch
      { }

      this.Crc32 = reader.ReadUInt32();
      this.CompressedSizeUnsigned = reader.ReadUInt32();
      this.UncompressedSizeUnsigned = reader.ReadUInt32();
      ushort fileNameLength = reader.ReadUInt16();
      ushort extraFieldLength = reader.ReadUInt16();
      ushort fileCommentLength = reader.ReadUInt16();
      bytesRead += fileNameLength + extraFieldLength;

      this.LocalHeaderDisk = reader.ReadUInt16();
      this.InternalFileAttribs = ( ZipInternalFlags )reader.ReadUInt16();
      this.ExternalFileAttribs = ( ZipDOSAttributes )reader.ReadUInt32();
      this.LocalHeaderOffset = reader.ReadUInt32();

      TransientData textData = new TransientData();

      // Decoding uses the LanguageEncoding bit just read, with containsNonASCII set to true so
      // that the bit alone selects UTF-8. It also uses the local OEM page and fallback 63,
      // whatever the item's own options are.
      Encoding textEncoding = this.GetEffectiveTextEncoding( true, true, 63 );

      if( fileNameLength == 0 )
        this.FileName = string.Empty;
      else
      {
        byte[] rawFileName = reader.ReadBytes( fileNameLength );
        textData.RawFileName = rawFileName;

        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence the
        // explicit length check.
        if( rawFileName.Length != fileNameLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        string fileName = textEncoding.GetString( rawFileName, 0, rawFileName.Length ).Replace( '/', Xceed.Utils.Paths.Path.DirectorySeparatorChar );

        // FixFilename adds the leading separator. A trailing separator marks a folder; IsFolder is
        // only ever set to true here, never cleared.
        fileName = ItemHeader.FixFilename( fileName );
        if( fileName.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
          this.IsFolder = true;

        this.FileName = fileName;
      }

      // Both are reset before the extra field is parsed, so an extra header can supply the comment
      // and only this record's headers remain in the list.
      this.FileComment = string.Empty;
      this.ExtraHeaders.Clear();

      if( extraFieldLength > 0 )
      {
        byte[] extraField = reader.ReadBytes( extraFieldLength );

        if( extraField.Length != extraFieldLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        this.ReadExtraHeaders( availableExtraHeaders, extraField, true, textData );
      }

      if( fileCommentLength != 0 )
      {
        byte[] rawFileComment = reader.ReadBytes( fileCommentLength );
        textData.RawFileComment = rawFileComment;

        if( rawFileComment.Length != fileCommentLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        // If no extra header set a comment, the raw bytes are decoded. Otherwise the extra
        // header's text stays, unless textData.FileCommentCrc32 is nonzero and differs from the
        // CRC of the raw comment, in which case the raw bytes win. This method never sets that CRC
        // itself; textData reaches the extra headers' Read.
        if( string.IsNullOrEmpty( this.FileComment ) )
          this.FileComment = textEncoding.GetString( rawFileComment, 0, rawFileComment.Length );
        else
        {
          if( textData.FileCommentCrc32 != 0 )
          {
            int rawfileCommentCrc32 = Xceed.Compression.ChecksumStream.CalculateCrc32( textData.RawFileComment, 0, textData.RawFileComment.Length, 0 );

            if( rawfileCommentCrc32 != ( int )textData.FileCommentCrc32 )
              this.FileComment = textEncoding.GetString( rawFileComment, 0, rawFileComment.Length );
          }
        }
      }
      
      // Stored after all parsing, even when the date failed to convert, so both writers can reuse
      // the exact raw time under Compatible encryption.
      this.m_originalLastModFileTime = lastModFileTime;

      return bytesRead;
    }

    /// <summary>
    /// Builds the central record in a pooled MemoryStream-backed writer, then passes the bytes in
    /// one WriteNoBreak call to the ISpannedStream found in the stream stack. It throws
    /// ArgumentException if there is none. It returns the position where the record starts, and
    /// size receives the record's length.
    /// </summary>
    public long WriteCentralHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = Xceed.Utils.Streams.PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );

      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      IZipHeaderManager zipHeaderManager = ZipHandler.ZipHeaderManager;
      ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = zipHeaderManager.ZipHeaderBinaryWriterCache;
      TransientDataCache TransientDataCache = zipHeaderManager.TransientDataCache;

      BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
      TransientData textData = TransientDataCache.AcquireObject();

      try
      {
        // The cast throws if the pooled writer is not MemoryStream-backed. GetBuffer exposes the
        // internal array without copying it.
        MemoryStream memoryStream = ( MemoryStream )writer.BaseStream;
        long oldMemoryStreamPos = memoryStream.Position;

        this.WriteCentralHeader( writer, textData, ZipHandler.AvailableExtraHeaders );

        byte[] buffer = memoryStream.GetBuffer();
        size = checked( ( int )( memoryStream.Position - oldMemoryStreamPos ) );
        spannedStream.WriteNoBreak( stream, buffer, 0, size );
      }
      finally
      {
        TransientDataCache.ReleaseObject( textData );
        ZipHeaderBinaryWriterCache.ReleaseObject( writer );
      }

      // The current position minus the bytes just written gives the record's start offset.
      return checked( stream.Position - size );
    }

    /// <summary>
    /// Convenience overload that creates a fresh TransientData.
    /// </summary>
    public byte[] WriteCentralHeader( BinaryWriter writer, ExtraHeaderList availableExtraHeaders )
    {
      TransientData textData = new TransientData();
      return this.WriteCentralHeader( writer, textData, availableExtraHeaders );
    }
    
    /// <summary>
    /// Writes the central record into writer, whose stream must be seekable because the extra-field
    /// length is patched afterwards. Unlike WriteLocalHeader, it does not recompute the versions or
    /// level bits; it writes whatever those properties hold. It always returns null.
    /// </summary>
    public byte[] WriteCentralHeader( BinaryWriter writer, TransientData textData, ExtraHeaderList availableExtraHeaders )
    {
      string fileName = ItemHeader.UnfixFilename( this.FileName );

      textData.Filename = fileName;
      textData.FileNameArray = fileName.ToCharArray();
      textData.FileCommentArray = this.FileComment.ToCharArray();

      // Without this option the non-ASCII flags stay false. They are not needed then, because
      // GetEffectiveTextEncoding ignores containsNonASCII when the option is off.
      if( this.UnicodeOnNonASCIIOnly )
      {
        if( Array.Exists( textData.FileNameArray, delegate( char c ) {return c >= 128;} ) )
          textData.FileNameContainsNonASCII = true;
        if( Array.Exists( textData.FileCommentArray, delegate( char c ) {return c >= 128;} ) )
          textData.FileCommentContainsNonASCII = true;
      }

      bool nonStandardEncodingUsed;
      Encoding encoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), out nonStandardEncodingUsed );

      byte[] rawFileName = encoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = rawFileName;

      // The comment uses the local OEM page and fallback 63 instead of the item's options.
      // nonStandardEncodingUsed is overwritten here, but it depends only on the flags, the option
      // and containsNonASCII, so it equals the value the name's call produced.
      Encoding commentEncoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), true, 63, out nonStandardEncodingUsed );
      byte[] rawFileComment = commentEncoding.GetBytes( textData.FileCommentArray );
      textData.RawFileComment = rawFileComment;

      // Example: LanguageEncoding is set, UnicodeOnNonASCIIOnly is on, and the name and comment
      // are plain ASCII. An OEM page is chosen, nonStandard is false, and the bit is cleared
      // before the flags are written, so ReadCentralHeader later decodes with OEM too.
      if( !nonStandardEncodingUsed )
        this.LanguageEncoding = false;

      // Central file header signature 4 bytes(0x02014b50)
      writer.Write( ItemHeader.CentralSignature );
      // version made by 2 bytes
      writer.Write( ( ushort )VersionMadeBy );
      // version needed to extract 2 bytes
      writer.Write( ( ushort )VersionNeeded );
      // general purpose bit flag 2 bytes
      writer.Write( ( ushort )this.GeneralBitFlags );
      // compression method 2 bytes
      if( this.Encrypted && this.EncryptionMethod == EncryptionMethod.WinZipAes )
        writer.Write( ( ushort )ZipCompressionMethod.WinZipAES );
      else
        writer.Write( ( ushort )CompressionMethod );

      // time and date 4 bytes
      ushort dosTime; ushort dosDate;
      Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out dosDate, out dosTime );
      // Under Compatible encryption, the stored original DOS time overrides the computed one, so
      // the written time equals OriginalEncryptionKey.
      if( this.Encrypted && this.EncryptionMethod == EncryptionMethod.Compatible && m_originalLastModFileTime != null )
        dosTime = ( ushort )m_originalLastModFileTime;
      writer.Write( dosTime );
      writer.Write( dosDate );

      // CRC-32 4 bytes
      // compressed size 4 bytes
      // uncompressed size 4 bytes
      uint compressedSize = SafeUInt32( this.CompressedSize );
      // Clamped: a 5 GiB size is written as 0xffffffff.
      uint uncompressedSize = SafeUInt32( this.UncompressedSize );
      Stream outputStream = writer.BaseStream;
      writer.Write( this.Crc32 );
      writer.Write( compressedSize );
      writer.Write( uncompressedSize );

      // filename length 2 bytes
      writer.Write( checked( ( ushort )rawFileName.Length ) );
      // Position of the extra-field length, written as 0 for now and patched once the extra
      // headers' total size is known.
      long extraFieldHeaderLengthPos = outputStream.Position;
      // extra field length 2 bytes
      writer.Write( ( ushort )0 );
      // file comment length 2 bytes
      writer.Write( checked( ( ushort )rawFileComment.Length ) );
      // disk number start 2 bytes
      writer.Write( SafeUInt16( this.LocalHeaderDisk ) );
      // internal file attributes 2 bytes
      writer.Write( ( ushort )this.InternalFileAttribs );
      // external file attributes 4 bytes
      writer.Write( ( uint )this.ExternalFileAttribs );
      // relative offset of local header 4 bytes
      writer.Write( SafeUInt32( this.LocalHeaderOffset ) );

      // file name (variable size)
      if( rawFileName.Length > 0 )
        writer.Write( rawFileName );

      // extra field (variable size)      
      long oldPosition = outputStream.Position;
      this.WriteExtraHeaders( writer, availableExtraHeaders, true, textData );
      // checked conversions throw OverflowException if the extra field exceeds int, or exceeds
      // 65535 when written as ushort below.
      long extraFieldHeaderLength = checked( outputStream.Position - oldPosition );

      // file comment (variable size)
      if( rawFileComment.Length > 0 )
        writer.Write( rawFileComment );

      // Seek back, write the real length, then restore the position so any later writes append
      // after the comment.
      oldPosition = outputStream.Position;
      outputStream.Position = extraFieldHeaderLengthPos;
      writer.Write( checked( ( ushort )extraFieldHeaderLength ) );
      outputStream.Position = oldPosition;

      // The byte[] return type is unused; the result is always null.
      return null;
    }

    /// <summary>
    /// These overloads fill in the global extra-header list or discard headerSize.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader )
    {
      int headerSize;
      return this.ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
    }

    public bool ReadLocalHeader( BinaryReader reader, out int headerSize )
    {
      return this.ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
    }

    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      int headerSize;
      return this.ReadLocalHeader( reader, availableExtraHeaders, out headerSize );
    }

    /// <summary>
    /// Without Streaming, the local header is only checked against the values already read from the
    /// central record, and false means a mismatch. The pair of exceptions is ArgumentNullException
    /// for reader and EndOfStreamException for short reads.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders, out int headerSize )
    {
      // Local file header GA X5.9-2.3.2

      if( reader == null )
        throw new ArgumentNullException( "reader" );

      bool freshItem = this.Streaming;
      // 26 bytes follow the signature: 10 for version, flags, method, time and date, 12 for CRC
      // and sizes, and 4 for the two lengths.
      headerSize = 26;

      ZipVersionField versionNeeded = ( ZipVersionField )reader.ReadUInt16();
      ZipGeneralBitFlags generalBitFlags = ( ZipGeneralBitFlags )reader.ReadUInt16();
      ZipCompressionMethod compressionMethod = ( ZipCompressionMethod )reader.ReadUInt16();
      ushort lastModFileTime = reader.ReadUInt16();
      ushort lastModFileDate = reader.ReadUInt16();
      DateTime lastModifiedDateTime = DateTime.MinValue;

      try
      {
        lastModifiedDateTime = Xceed.Utils.Dates.Dates.FromDosDateTime( lastModFileDate, lastModFileTime );
      }
      catch
      { }

      uint crc32 = reader.ReadUInt32();
      ulong compressedSize = reader.ReadUInt32();
      ulong uncompressedSize = reader.ReadUInt32();

      ushort fileNameLength = reader.ReadUInt16();
      ushort extraFieldLength = reader.ReadUInt16();
      // For example, an 8-byte name and no extra field give 26 + 8 = 34.
      headerSize += fileNameLength + extraFieldLength;

      if( freshItem )
      {
        this.VersionNeeded = versionNeeded;
        this.GeneralBitFlags = generalBitFlags;
        this.CompressionMethod = compressionMethod;
        this.CompressionLevel = ItemHeader.ToCompressionLevel( compressionMethod, generalBitFlags );

        this.LastModifiedDateTime = lastModifiedDateTime;

        this.Crc32 = crc32;
        this.CompressedSizeUnsigned = compressedSize;
        this.UncompressedSizeUnsigned = uncompressedSize;
      }

      TransientData textData = new TransientData();

      if( fileNameLength > 0 )
      {
        byte[] rawFileName = reader.ReadBytes( fileNameLength );
        if( rawFileName.Length != fileNameLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
        textData.RawFileName = rawFileName;

        // The name is decoded even for a non-fresh item, but it is stored only when fresh.
        // Decoding follows the same fixed rules as the central read.
        string filename = this.GetEffectiveTextEncoding( true, true, 63 ).GetString(
          rawFileName, 0, rawFileName.Length ).Replace( '/', Xceed.Utils.Paths.Path.DirectorySeparatorChar );

        if( freshItem )
        {
          filename = ItemHeader.FixFilename( filename );
          if( filename.EndsWith( Xceed.Utils.Paths.Path.DirectorySeparatorString ) )
            this.IsFolder = true;

          this.FileName = filename;
        }
      }

      if( extraFieldLength > 0 )
      {
        byte[] extraField = reader.ReadBytes( extraFieldLength );
        if( extraField.Length != extraFieldLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );
        // With fromCentralHeader false, ReadExtraHeaders first reuses instances already in
        // ExtraHeaders.
        this.ReadExtraHeaders( availableExtraHeaders, extraField, false, textData );
      }

      if( !freshItem )
      {
        // Only bits 0–12 are compared. A difference there makes the local flags replace the item's
        // and returns false.
        if( ( ( ushort )generalBitFlags & 0x1fff ) != ( ( ushort )this.GeneralBitFlags & 0x1fff ) )
        {
          this.GeneralBitFlags = generalBitFlags;
          return false;
        }

        // A local method of Unknown is accepted as matching.
        if( versionNeeded != this.VersionNeeded 
          || ( compressionMethod != ZipCompressionMethod.Unknown && compressionMethod != this.CompressionMethod ) )
        {
          return false;
        }

        // With a descriptor, the local CRC and sizes can be zero placeholders, so they are
        // compared only without one. A local size of uint.MaxValue also passes. For example, with
        // a central compressed size of 100, a local 100 or 0xffffffff passes and a local 99
        // returns false.
        if( !this.HasDescriptorHeader ) 
        { 
          if( crc32 != this.Crc32 
            || ( compressedSize != uint.MaxValue && compressedSize != this.CompressedSizeUnsigned ) 
            || ( uncompressedSize != uint.MaxValue && uncompressedSize != this.UncompressedSizeUnsigned ) )
          { 
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Same pooled-buffer path as WriteCentralHeader(Stream, out int). It throws ArgumentException
    /// without an ISpannedStream and returns the header's start position.
    /// </summary>
    public long WriteLocalHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = Xceed.Utils.Streams.PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );

      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      IZipHeaderManager zipHeaderManager = ZipHandler.ZipHeaderManager;
      ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache = zipHeaderManager.ZipHeaderBinaryWriterCache;
      TransientDataCache TransientDataCache = zipHeaderManager.TransientDataCache;

      BinaryWriter writer = ZipHeaderBinaryWriterCache.AcquireObject();
      TransientData textData = TransientDataCache.AcquireObject();

      try
      {
        MemoryStream memoryStream = ( MemoryStream )writer.BaseStream;
        long oldMemoryStreamPos = memoryStream.Position;

        this.WriteLocalHeader( writer, textData, ZipHandler.AvailableExtraHeaders );

        byte[] buffer = memoryStream.GetBuffer();
        size = checked( ( int )( memoryStream.Position - oldMemoryStreamPos ) );
        spannedStream.WriteNoBreak( stream, buffer, 0, size );
      }
      finally
      {
        TransientDataCache.ReleaseObject( textData );
        ZipHeaderBinaryWriterCache.ReleaseObject( writer );
      }

      return checked( stream.Position - size );
    }

    /// <summary>
    /// Convenience overload that creates a fresh TransientData.
    /// </summary>
    public byte[] WriteLocalHeader( BinaryWriter writer, ExtraHeaderList availableExtraHeaders )
    {
      TransientData textData = new TransientData();
      return this.WriteLocalHeader( writer, textData, availableExtraHeaders );
    }

    /// <summary>
    /// Before writing, it updates this instance's level bits, LanguageEncoding and versions; this
    /// is why CurrentHeaderSize measures a clone. The extra-field length is patched as in the
    /// central writer, and the return value is always null.
    /// </summary>
    public byte[] WriteLocalHeader( BinaryWriter writer, TransientData textData, ExtraHeaderList availableExtraHeaders )
    {
      string fileName = ItemHeader.UnfixFilename( this.FileName );
      textData.Filename = fileName;
      textData.FileNameArray = fileName.ToCharArray();
      textData.FileCommentArray = this.FileComment.ToCharArray();

      if( this.UnicodeOnNonASCIIOnly )
      {
        if( Array.Exists( textData.FileNameArray, delegate( char c ) {return c >= 128;} ) )
          textData.FileNameContainsNonASCII = true;
        if( Array.Exists( textData.FileCommentArray, delegate( char c ) {return c >= 128;} ) )
          textData.FileCommentContainsNonASCII = true;
      }

      bool nonStandardEncodingUsed;
      Encoding encoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII(), out nonStandardEncodingUsed );

      byte[] rawFileName = encoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = rawFileName;

      // Rewrites the level bits from CompressionLevel, for the Deflate methods only.
      this.GeneralBitFlags = ItemHeader.ToZipGeneralBitFlags( this.GeneralBitFlags, this.CompressionLevel, this.CompressionMethod );

      if( !nonStandardEncodingUsed )
        this.LanguageEncoding = false;

      // Later steps override earlier ones: Deflate64, then Zip64 when either size is at or above
      // 0xffffffff or the Zip64 flag is set, then BZip2 or BWT, then LZMA. For example, a BZip2
      // entry of 5 GiB ends with VerBZip2, not VerZip64.
      this.VersionNeeded = ZipVersionField.VerRecent;

      if( this.CompressionMethod == ZipCompressionMethod.Deflated64 )
        this.VersionNeeded = ZipVersionField.VerDeflate64;

      if( this.CompressedSize >= unchecked( ( long )0xffffffff )
        || this.UncompressedSize >= unchecked( ( long )0xffffffff )
        || this.HasZip64ExtraHeader )
        this.VersionNeeded = ZipVersionField.VerZip64;

      if( this.CompressionMethod == ZipCompressionMethod.BZip2 )
      {
        this.VersionNeeded = ZipVersionField.VerBZip2;
        this.VersionMadeBy = ZipVersionField.VerBZip2;
      }
      else if( this.CompressionMethod == ZipCompressionMethod.BWT )
      {
        this.VersionNeeded = ZipVersionField.VerRecent;
        this.VersionMadeBy = ZipVersionField.VerDeflate64;
      }

      if( this.CompressionMethod == ZipCompressionMethod.LZMA )
      {
        this.VersionNeeded = ZipVersionField.VerLanguageEncoding;
        this.VersionMadeBy = ZipVersionField.VerLanguageEncoding;
      }


      // Local file header signature 4 bytes(0x04034b50)
      writer.Write( ItemHeader.LocalSignature );

      // version needed to extract 2 bytes
      writer.Write( ( ushort )VersionNeeded );
      // general purpose bit flag 2 bytes
      writer.Write( ( ushort )this.GeneralBitFlags );
      // compression method 2 bytes
      if( this.Encrypted && this.EncryptionMethod == EncryptionMethod.WinZipAes )
        writer.Write( ( ushort )ZipCompressionMethod.WinZipAES );
      else
        writer.Write( ( ushort )CompressionMethod );

      // time and date 4 bytes
      ushort dosTime = 0; 
      ushort dosDate = 0;
      // A MinValue date writes 0 for both time and date, and it also skips the Compatible time
      // override.
      if( this.LastModifiedDateTime != DateTime.MinValue )
      {
        Xceed.Utils.Dates.Dates.ToDosDateTime( this.LastModifiedDateTime, out dosDate, out dosTime );
        if( this.Encrypted && this.EncryptionMethod == EncryptionMethod.Compatible && m_originalLastModFileTime != null )
          dosTime = ( ushort )m_originalLastModFileTime;
      }

      writer.Write( dosTime );
      writer.Write( dosDate );

      uint compressedSize = 0;
      uint uncompressed = 0;
      // With a descriptor, the sizes are written as zero unless the entry is encrypted or Stored;
      // the CRC is written in every case. For example, Deflated with a descriptor and no
      // encryption writes 0 and 0, leaving the real values to the descriptor.
      if( !this.HasDescriptorHeader || this.Encrypted || this.CompressionMethod == ZipCompressionMethod.Stored )
      {
        compressedSize = SafeUInt32( this.CompressedSize );
        uncompressed = SafeUInt32( this.UncompressedSize );
      }

      // CRC-32 4 bytes
      // compressed size 4 bytes
      // uncompressed size 4 bytes
      Stream outputStream = writer.BaseStream;
      writer.Write( this.Crc32 );
      writer.Write( compressedSize );
      writer.Write( uncompressed );

      // filename length 2 bytes
      writer.Write( checked( ( ushort )rawFileName.Length ) );

      // Placeholder for the extra-field length, patched after WriteExtraHeaders.
      long extraFieldHeaderLengthPos = outputStream.Position;
      // extra field length 2 bytes
      writer.Write( ( ushort )0 );

      // file name (variable size)
      if( rawFileName.Length > 0 )
        writer.Write( rawFileName );

      // extra field (variable size)      
      long oldPosition = outputStream.Position;
      this.WriteExtraHeaders( writer, availableExtraHeaders, false, textData );
      long extraFieldHeaderLength = checked( outputStream.Position - oldPosition );

      oldPosition = outputStream.Position;
      outputStream.Position = extraFieldHeaderLengthPos;
      writer.Write( checked( ( ushort )extraFieldHeaderLength ) );
      outputStream.Position = oldPosition;

      return null;
    }

    /// <summary>
    /// Reading starts at the CRC, so any descriptor signature must already be consumed. The width
    /// follows the same rule as WriteDescriptorHeader: 8-byte sizes when either current size is at
    /// or above 0xffffffff or the Zip64 flag is set. On a mismatch the descriptor's values replace
    /// the item's. It returns false only when the values differ and Streaming is off; otherwise it
    /// returns true.
    /// </summary>
    public bool ReadDescriptorHeader( BinaryReader reader )
    {
      //Data descriptor:
      //crc-32      4 bytes
      //compressed size 4 bytes
      //uncompressed size 4 bytes
      if( reader == null )
        throw new ArgumentNullException( "reader" );

      bool rewriteItem = true;

      uint crc32 = reader.ReadUInt32();

      ulong compressedSize;
      ulong uncompressedSize;

      if( this.CompressedSize >= unchecked( ( long )0xffffffff )
        || this.UncompressedSize >= unchecked( ( long )0xffffffff )
        || this.HasZip64ExtraHeader )
      {
        compressedSize = reader.ReadUInt64();
        uncompressedSize = reader.ReadUInt64();
      }
      else
      {
        compressedSize = reader.ReadUInt32();
        uncompressedSize = reader.ReadUInt32();
      }

      // If descriptor does not match, we take its values
      if( crc32 != this.Crc32
          || compressedSize != this.CompressedSizeUnsigned
          || uncompressedSize != this.UncompressedSizeUnsigned )
      {
        rewriteItem = this.Streaming;

        this.Crc32 = crc32;
        this.CompressedSizeUnsigned = compressedSize;
        this.UncompressedSizeUnsigned = uncompressedSize;
      }

      return rewriteItem;
    }

    /// <summary>
    /// Passes the descriptor bytes in one WriteNoBreak call. It throws ArgumentException without an
    /// ISpannedStream and returns the descriptor's start position.
    /// </summary>
    public long WriteDescriptorHeader( Stream stream, out int size )
    {
      Xceed.Utils.Storage.ISpannedStream spannedStream = Xceed.Utils.Streams.PassThroughStream.Find<Xceed.Utils.Storage.ISpannedStream>( stream );

      if( spannedStream == null )
        throw new ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      byte[] buffer = this.WriteDescriptorHeader();

      size = buffer.Length;
      spannedStream.WriteNoBreak( stream, buffer, 0, buffer.Length );

      return checked( stream.Position - size );
    }

    /// <summary>
    /// Produces 16 bytes, or 24 with 8-byte sizes. Closing the BinaryWriter closes the
    /// MemoryStream, but ToArray still works on a closed MemoryStream.
    /// </summary>
    public byte[] WriteDescriptorHeader()
    {
      MemoryStream tempStream = new MemoryStream();
      BinaryWriter tempWriter = new BinaryWriter( tempStream );

      try
      {
        tempWriter.Write( DescriptorSignature );
        tempWriter.Write( Crc32 );

        if( this.CompressedSizeUnsigned >= 0xffffffff || this.UncompressedSizeUnsigned >= 0xffffffff || this.HasZip64ExtraHeader )
        {
          tempWriter.Write( this.CompressedSizeUnsigned );
          tempWriter.Write( this.UncompressedSizeUnsigned );
        }
        else
        {
          tempWriter.Write( ( uint )this.CompressedSizeUnsigned );
          tempWriter.Write( ( uint )this.UncompressedSizeUnsigned );
        }
      }
      finally
      {
        tempWriter.Close();
      }

      return tempStream.ToArray();
    }

    /// <summary>
    /// Walks the extra field as records of a 2-byte id, a 2-byte size and data, both read with
    /// BitConverter. It stops quietly when fewer than 4 bytes remain, when a size runs past the
    /// end, or when a reader throws InvalidZipStructureException; records already parsed stay.
    /// Example with 12 bytes: id, size 4, 4 data bytes, then a record header giving size 8 with 0
    /// bytes left, which stops after one header.
    /// </summary>
    private void ReadExtraHeaders( ExtraHeaderList availableExtraHeaders, byte[] extraField, bool fromCentralHeader, TransientData textData )
    {
      if( extraField == null )
        throw new ArgumentNullException( "extraField" );

      int i = 0;
      int j = extraField.Length;

      try
      {
        // Lets the date setters accept values while extra headers are read; the finally leaves it
        // true as well.
        this.CanChangeDates = true;

        while( i < j )
        {
          // too few bytes left for a header
          if( ( j - i ) < 4 )
            return;

          short headerId = BitConverter.ToInt16( extraField, i );
          ushort headerSize = BitConverter.ToUInt16( extraField, i + 2 );
          i += 4;

					if( ( j - i ) < headerSize )
					{
						// A malformed extra header in the file may make us overindex the byte[] barrier.
						// However, some extra header do not require being read, and thus, this error
						// must not be thrown. However, in this case, we should return and ignore
						// the rest of the extra field (since it's malformed to begin with)
						return;
					}

          bool keepHeader = false;
          ExtraHeader extraHeader = null;

          // For local reads, an instance already in ExtraHeaders, such as one from the central
          // read, is reused so the local data is read into it.
          if( !fromCentralHeader )
            extraHeader = this.ExtraHeaders.Find( headerId );

          if( extraHeader == null )
          {
            extraHeader = availableExtraHeaders.Find( headerId );

            if( extraHeader != null )
            {
              extraHeader = extraHeader.CreateInstance( this );
              // Volatile headers are recreated on every write by WriteExtraHeaders, so they are
              // not kept from a central read.
              keepHeader = !extraHeader.Volatile;
            }
          }

          if( extraHeader == null )
          {
            // Unrecognized ids still get an object, so parsing continues, and they are kept when
            // read from the central header.
            extraHeader = new UnknownExtraHeader( headerId );
            keepHeader = true;
          }

          try
          {
            extraHeader.Read( this, textData, extraField, i, headerSize, fromCentralHeader );
          }
          catch( InvalidZipStructureException )
          {
            // this exception is thrown when an entry is detected as malformed. The rest of the
            // extra field is then ignored.
            return;
          }

          i += headerSize;

          // Stored when kept from the central header, or always while Streaming.
          if( ( keepHeader && fromCentralHeader )
            || this.Streaming )
          {
            this.ExtraHeaders.Add( extraHeader );
          }
        }
      }
      finally
      {
        this.CanChangeDates = true;
      }
    }

    /// <summary>
    /// Writes every stored header, then a fresh instance of each volatile available header. The
    /// return value is always null.
    /// </summary>
    private byte[] WriteExtraHeaders( BinaryWriter writer, ExtraHeaderList availableExtraHeaders, bool forCentralHeader, TransientData textData )
    {
      byte[] result = null;

      foreach( ExtraHeader extraHeader in this.ExtraHeaders )
        extraHeader.Write( this, textData, writer, forCentralHeader );

      foreach( ExtraHeader availableExtraHeader in availableExtraHeaders )
      {
        if( availableExtraHeader.Volatile )
          availableExtraHeader.CreateInstance( this ).Write( this, textData, writer, forCentralHeader );
      }

      return result;
    }

    // Get item's effective text encoding
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII )
    {
      bool nonStandardEncodingUsed;
      // Uses the item's own options: UnicodeOnNonASCIIOnly, the OEM page choice and the fallback
      // byte.
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII, 
        this.UseLocalMachineOEMCodePageForFilenames, this.UnknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    // Get item's effective text encoding
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion )
    {
      bool nonStandardEncodingUsed;
      // Same, but the OEM page choice and fallback byte come from the caller.
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII, useLocalMachineOEMCodePage, unknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    // Get item's effective text encoding
    // ..and output whether this encoding is a potentially 'non standard' encoding, which will be used to encoding the file comment and filename
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, out bool nonStandardEncodingUsed )
    {
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII, 
        this.UseLocalMachineOEMCodePageForFilenames, this.UnknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    // Get item's effective text encoding
    // ..and output whether this encoding is a potentially 'non standard' encoding, which will be used to encoding the file comment and filename
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion, out bool nonStandardEncodingUsed )
    {
      return this.GetEffectiveTextEncoding( this.m_generalBitFlags, this.UnicodeOnNonASCIIOnly, containsNonASCII, useLocalMachineOEMCodePage, unknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags, bool unicodeOnNonASCIIOnly, bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion )
    {
      bool nonStandardEncodingUsed;
      return GetEffectiveTextEncoding( generalBitFlags, unicodeOnNonASCIIOnly, containsNonASCII, useLocalMachineOEMCodePage, unknownCharacterFallbackConversion, out nonStandardEncodingUsed );
    }

    /// <summary>
    /// Core rule. If the LanguageEncoding bit is clear, it returns an OEM encoding (local machine
    /// or 437) and nonStandard is false. If the bit is set, it returns UTF-8 and true, unless
    /// unicodeOnNonASCIIOnly is on and containsNonASCII is false; then it returns the local OEM
    /// page and false, ignoring useLocalMachineOEMCodePage. For example, bit set, option on and
    /// plain ASCII text give OEMEncoding and false.
    /// </summary>
    public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags, bool unicodeOnNonASCIIOnly, bool containsNonASCII, bool useLocalMachineOEMCodePage, byte unknownCharacterFallbackConversion, out bool nonStandardEncodingUsed )
    {
      Encoding encoding;

      if( ( generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) == 0 )
      {
        if( useLocalMachineOEMCodePage )
          encoding = Xceed.Utils.Strings.Encoding.OEMEncoding;
        else
          encoding = Xceed.Utils.Text.OEM437Encoding.OEM437;

        nonStandardEncodingUsed = false;
      }
      else
      {
        if( !unicodeOnNonASCIIOnly || ( unicodeOnNonASCIIOnly && containsNonASCII ) )
        {
          encoding = Encoding.UTF8;
          nonStandardEncodingUsed = true;
        }
        else
        {
          encoding = Xceed.Utils.Strings.Encoding.OEMEncoding;
          nonStandardEncodingUsed = false;
        }
      }

      // The fallback byte is applied only when the chosen encoding is an OEM437Encoding instance.
      Xceed.Utils.Text.OEM437Encoding encodingAsOEM437Encoding = encoding as Xceed.Utils.Text.OEM437Encoding;

      if( encodingAsOEM437Encoding != null )
        encodingAsOEM437Encoding.UnknownCharacterFallbackConversion = unknownCharacterFallbackConversion;

      return encoding;
    }

    /// <summary>
    /// Scratch state for one header read or write, handed to every ExtraHeader Read and Write. The
    /// writers fill the name, the char arrays and the raw bytes before any extra header runs.
    /// </summary>
    public class TransientData
    {
      public string Filename;
      public byte[] RawFileName;
      public byte[] RawFileComment;
      public bool FileNameContainsNonASCII = false;
      public bool FileCommentContainsNonASCII = false;
      public char[] FileNameArray;
      public char[] FileCommentArray;
      public uint FileCommentCrc32;

      /// <summary>
      /// True if non-ASCII was found in either the name or the comment. These flags are set only
      /// when UnicodeOnNonASCIIOnly is on.
      /// </summary>
      public bool ContainsNonASCII()
      {
        return this.FileNameContainsNonASCII || this.FileCommentContainsNonASCII;
      }
    }
  }
}
