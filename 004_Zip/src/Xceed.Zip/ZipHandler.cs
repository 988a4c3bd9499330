/*
 * Keeps one shared handler per zip file in a process-wide table. GetZipHandler works out the split
 * naming scheme, then reuses a registered handler or creates and refreshes a new one, and
 * RemoveZipHandler disposes it once its handler reference count reaches zero. Reading finds the
 * end header by scanning backward from the end of the stream and follows the Zip64 locator,
 * changing disk if needed. Flush writes each existing item's central header, then the Zip64 end
 * record if needed and the end header, writing them again at offset zero when they spill onto a
 * new disk. Split and spanning setters only flag a pending change, which the next AddReference
 * turns into an update of the spanning-header prefix item; that item and the sfx prefix item
 * settle which one is kept. DoChangeDisk and ZipCommitFile compute, request, rename, delete and
 * move the split part files.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Security;
using System.Security.Cryptography;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  /// <summary>
  /// One instance is shared by every caller that opens the same zip file. m_referenceCount counts
  /// those callers through the static table methods, separately from the base per-operation count
  /// driven by AddReference and ReleaseReference.
  /// </summary>
  internal sealed class ZipHandler : StorageHandler, IDisposable
  {
    #region Rfc2898DeriveBytesManagerResource constant

    public const int Rfc2898DeriveBytesManagerResource = 1;

    #endregion

    #region Private Members

    private bool m_disposed = false;
    /// <summary>
    /// Maps the zip file instance (the handler's MainFile) to its handler. Every read or write of
    /// the table is done under its SyncRoot lock.
    /// </summary>
    private static HybridDictionary mg_zipHandlerTable = new HybridDictionary();
    /// <summary>
    /// Starts at 1 because the GetZipHandler call that creates the handler is its first holder.
    /// </summary>
    private int m_referenceCount = 1;

    /// <summary>
    /// Written only by OnReadingCentralDirectory; m_lastWriteTime stays DateTime.MaxValue until
    /// that first succeeds.
    /// </summary>
    private long m_lastSize;
    private DateTime m_lastWriteTime = DateTime.MaxValue;

    private Dirtiness m_dirty;
    /// <summary>
    /// The header read from or last written to the archive. Null until a read or write, and cleared
    /// again by Dispose and ResetContents.
    /// </summary>
    private EndHeader m_endHeader = null;
    /// <summary>
    /// Holds a header created only to carry a comment set before any end header exists.
    /// OnStorageFileModified and WriteZipToStream copy it into m_endHeader and then set it to null.
    /// </summary>
    private EndHeader m_cachedEndHeader = null;

    private string m_defaultDecryptionPassword = String.Empty;
    private string m_defaultEncryptionPassword = String.Empty;
    private EncryptionMethod m_defaultEncryptionMethod = EncryptionMethod.Compatible;
    /// <summary>
    /// The setter accepts only 128, 192 or 256.
    /// </summary>
    private int m_defaultEncryptionStrength = 256;

    private Xceed.Compression.CompressionMethod m_defaultCompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
    private Xceed.Compression.CompressionLevel m_defaultCompressionLevel = Xceed.Compression.CompressionLevel.Normal;
    private TextEncoding m_defaultTextEncoding;
    private UnicodeUsagePolicy m_defaultDefaultUnicodeUsagePolicy;

    private int m_folderCount = 0;
    private int m_fileCount = 0;
    private long m_compressedSizeTotal = 0;
    private long m_uncompressedSizeTotal = 0;

    // Sfx support.
    private Xceed.Zip.Sfx.SfxPrefix m_sfxPrefix = null;
    private SfxPrefixStorageItem m_sfxPrefixStorageItem = null;

    // Split support.
    private ulong m_splitSize;
    /// <summary>
    /// Set by the SplitSize and AllowSpanning setters and cleared by the next AddReference, which
    /// applies the change to the spanning header item.
    /// </summary>
    private bool m_splitOrSpanChanged = false;

    /// <summary>
    /// The format requested for the next write, while m_activeSplitNameFormat describes the parts
    /// already on disk. OnStorageUpdated copies the first into the second after each update.
    /// </summary>
    private SplitNameFormat m_splitNameFormat;
    private SplitNameFormat m_activeSplitNameFormat;

    // Spanning support.
    private bool m_allowSpanning = false;

    // This field stores the last disk number of the previous remote zip file pruduct
    private uint m_previousLastDiskNumber = uint.MaxValue;

    /// <summary>
    /// Stored and returned only; no code in this class reads it.
    /// </summary>
    private FolderPersistence m_defaultFolderPersistence;

    //these attributes are made of only datafields, but need to be in a static list they must not be modified as "singletons".
    private static ExtraHeaderList mg_availableExtraHeaders = new ExtraHeaderList();

    /// <summary>
    /// Holds a subset of the same shared instances as mg_availableExtraHeaders (filled in the
    /// static constructor), so changing one instance is visible through both lists.
    /// </summary>
    private static ExtraHeaderList mg_defaultExtraHeaders = new ExtraHeaderList();

    /// <summary>
    /// Created, updated or discarded only through UpdatePrefixStorageItem, called from AddReference
    /// and the SfxPrefix setter.
    /// </summary>
    private SpanningHeaderStorageItem m_spanningHeaderStorageItem = null;

    // Garbage collection helper.
    private DisposableResourceManager m_disposableResourceManager = null;

    #region Sync Objects

    private object m_lock = null;
    // static so that it is singleton based. This way, multiple ZipHandler will save re-creating aes algorithm.
    private static IAesAlgorithmManager mg_aesAlgorithmManager = null;

    #endregion

    private bool m_useLocalMachineOEMCodePageForFilenames;
    private byte m_unknownCharacterFallbackConversion;

    private bool m_useUnsafeCompressionMethodVersions;

    private Encoding m_defaultPasswordTextEncoding;

    private ZipMultiThreadManager m_multiThreadManager;

    /// <summary>
    /// The two caches are static, so every handler reaches the same instances through
    /// GlobalZipHeaderManager.
    /// </summary>
    private static ZipHeaderBinaryWriterCache mg_zipHeaderBinaryWriterCache = new ZipHeaderBinaryWriterCache();
    private static TransientDataCache mg_transientDataCache = new TransientDataCache();

    private static IZipHeaderManager mg_zipHeaderManager = new GlobalZipHeaderManager();

    #endregion

    /// <summary>
    /// Each extra header is created once and added to both lists where used. Four of the seven
    /// available headers are in the default list: Unicode, file times and the two UTF-8 headers.
    /// </summary>
    static ZipHandler()
    {
      UnicodeExtraHeader unicodeEH = new UnicodeExtraHeader();
      FileTimesExtraHeader fileTimesEH = new FileTimesExtraHeader();
      ExtendedTimeStampExtraHeader extendedTimeStampEH = new ExtendedTimeStampExtraHeader();
      Zip64ExtraHeader zip64EH = new Zip64ExtraHeader();
      AesExtraHeader aesEH = new AesExtraHeader();
      UTF8FilenameExtraHeader utf8FilenameEH = new UTF8FilenameExtraHeader();
      UTF8CommentExtraHeader utf8CommentEH = new UTF8CommentExtraHeader();

      // add to global available list
      mg_availableExtraHeaders.Add(unicodeEH);
      mg_availableExtraHeaders.Add(fileTimesEH);
      mg_availableExtraHeaders.Add(extendedTimeStampEH);
      mg_availableExtraHeaders.Add(zip64EH);
      mg_availableExtraHeaders.Add(aesEH);
      mg_availableExtraHeaders.Add(utf8FilenameEH);
      mg_availableExtraHeaders.Add(utf8CommentEH);

      // add to global default list
      mg_defaultExtraHeaders.Add(unicodeEH);
      mg_defaultExtraHeaders.Add(fileTimesEH);
      mg_defaultExtraHeaders.Add(utf8FilenameEH);
      mg_defaultExtraHeaders.Add(utf8CommentEH);
    }

    /// <summary>
    /// Only GetZipHandler calls this constructor, and it registers the handler in the table right
    /// away. A null zipFile throws ArgumentNullException.
    /// </summary>
    private ZipHandler( FileSystemEventsSession session, AbstractFile zipFile, SplitNameFormat splitNameFormat )
      : base( zipFile )
    {
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );

      m_lock = new Object();

      m_splitNameFormat = splitNameFormat;
      m_activeSplitNameFormat = splitNameFormat;
      m_previousLastDiskNumber = uint.MaxValue;

      m_disposableResourceManager = new DisposableResourceManager();

      m_useLocalMachineOEMCodePageForFilenames = true;
      m_unknownCharacterFallbackConversion = 0x3f;
    }

    /// <summary>
    /// Passes false so the finalizer leaves the managed resource manager alone. It only detaches
    /// the sfx prefix and drops the end header.
    /// </summary>
    ~ZipHandler()
    {
      Dispose( false );
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Runs its cleanup once, guarded by m_disposed. ClearSfxPrefix runs on both paths so a live
    /// SfxPrefix no longer calls back into this object through its Changed event.
    /// </summary>
    private void Dispose( bool disposing )
    {
      if( !m_disposed )
      {
        // Cleanup that always needs to be done.
        ClearSfxPrefix();

        if( (disposing) && (m_disposableResourceManager != null) )
        {
          m_disposableResourceManager.Dispose();
        }

        m_endHeader = null;
        m_disposed = true;
      }
    }

    /// <summary>
    /// Called at the start of most public members so use after Dispose fails with
    /// ObjectDisposedException.
    /// </summary>
    private void CheckIfDisposed()
    {
      if( m_disposed )
        throw new ObjectDisposedException( "ZipHandler", "Cannot access a disposed object." );
    }

    /// <summary>
    /// Read side: uses the live end header, then the cached one set by an earlier comment
    /// assignment, and returns an empty string when neither exists.
    /// </summary>
    public string ZipComment
    {
      get
      {
        CheckIfDisposed();

        EndHeader endHeader = m_endHeader;
        if( endHeader == null )
        {
          endHeader = m_cachedEndHeader;
        }

        if( endHeader == null )
          return string.Empty;

        return endHeader.ZipComment;
      }

      set
      {
        CheckIfDisposed();

        // By using an empty session, we ensure to serialize access from now on.
        FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

        // The reference is released in the finally block; taking it also applies any pending split
        // or span change before the comment is stored.
        AddReference();
        try
        {
          EndHeader endHeader = m_endHeader;
          if( endHeader == null )
          {
            endHeader = m_cachedEndHeader;
          }

          if( endHeader == null )
          {
            // With no header yet, a cached one is created so the comment survives until the next
            // write promotes it into m_endHeader.
            endHeader = m_cachedEndHeader = new EndHeader();
          }

          // Ordinal comparison, so only a real change flags the storage. With no MainStorage the
          // new value is just stored.
          if( StringComparer.Ordinal.Compare( endHeader.ZipComment, value ) != 0 )
          {
            endHeader.ZipComment = value;

            Storage storage = MainStorage;
            if( storage != null )
            {
              storage.RequiresUpdate( null );
            }
          }
        }
        finally
        {
          ReleaseReference( session );
        }
      }
    }

    public string DefaultDecryptionPassword
    {
      get
      {
        return m_defaultDecryptionPassword;
      }
      set
      {
        m_defaultDecryptionPassword = value;
      }
    }

    public string DefaultEncryptionPassword
    {
      get
      {
        return m_defaultEncryptionPassword;
      }
      set
      {
        m_defaultEncryptionPassword = value;
      }
    }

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

    public EncryptionMethod DefaultEncryptionMethod
    {
      get
      {
        return m_defaultEncryptionMethod;
      }
      set
      {
        // Enum.IsDefined also rejects integers cast to EncryptionMethod that match no member.
        if( !Enum.IsDefined( typeof( EncryptionMethod ), value ) )
          throw new ArgumentException( "Unknown encryption method." );

        m_defaultEncryptionMethod = value;
      }
    }

    public int DefaultEncryptionStrength
    {
      get
      {
        return m_defaultEncryptionStrength;
      }
      set
      {
        // Any other value, including 0, throws and leaves the previous strength unchanged.
        switch( value )
        {
          case 128:
          case 192:
          case 256:
            m_defaultEncryptionStrength = value;
            break;

          default:
            throw new ArgumentException( "Invalid encryption strength. Possible values are 128, 192 and 256." );
        }
      }
    }

    public Xceed.Compression.CompressionMethod DefaultCompressionMethod
    {
      get
      {
        return m_defaultCompressionMethod;
      }
      set
      {
        // verify feature access
        if( value == Xceed.Compression.CompressionMethod.Deflated64 )
        {
          Licenser.VerifyLicense( FeatureID.Deflate64 );
        }
        else if( value == Xceed.Compression.CompressionMethod.BWT || value == Xceed.Compression.CompressionMethod.BZip2 )
        {
          Licenser.VerifyLicense( FeatureID.BZip2_BWT );
        }
        else if( value == Xceed.Compression.CompressionMethod.PPMd )
        {
          Licenser.VerifyLicense( FeatureID.PPMd );
        }

        m_defaultCompressionMethod = value;
      }
    }

    public Xceed.Compression.CompressionLevel DefaultCompressionLevel
    {
      get
      {
        return m_defaultCompressionLevel;
      }
      set
      {
        m_defaultCompressionLevel = value;
      }
    }

    public TextEncoding DefaultTextEncoding
    {
      get
      {
        return m_defaultTextEncoding;
      }
      set
      {
        m_defaultTextEncoding = value;
      }
    }

    public UnicodeUsagePolicy DefaultDefaultUnicodeUsagePolicy
    {
      get
      {
        return m_defaultDefaultUnicodeUsagePolicy;
      }
      set
      {
        m_defaultDefaultUnicodeUsagePolicy = value;
      }
    }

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

    public int FolderCount
    {
      get
      {
        CheckIfDisposed();
        return m_folderCount;
      }
    }

    public int FileCount
    {
      get
      {
        CheckIfDisposed();
        return m_fileCount;
      }
    }

    public long CompressedSizeTotal
    {
      get
      {
        CheckIfDisposed();
        return m_compressedSizeTotal;
      }
    }

    public long UncompressedSizeTotal
    {
      get
      {
        CheckIfDisposed();
        return m_uncompressedSizeTotal;
      }
    }

    /// <summary>
    /// Stored and returned only; nothing else in this class reads or sets it.
    /// </summary>
    public Dirtiness Dirty
    {
      get
      {
        CheckIfDisposed();
        return m_dirty;
      }
      set
      {
        CheckIfDisposed();
        m_dirty = value;
      }
    }

    public Xceed.Zip.Sfx.SfxPrefix SfxPrefix
    {
      get
      {
        CheckIfDisposed();
        return m_sfxPrefix;
      }
      set
      {
        CheckIfDisposed();

        // By using an empty session, we ensure to serialize access from now on.
        FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

        AddReference();
        try
        {
          // Setting the same instance again does nothing. A different instance (or null) first
          // detaches the old prefix and marks its storage item Discarded, then attaches the new
          // one.
          if( !Object.ReferenceEquals( m_sfxPrefix, value ) )
          {
            ClearSfxPrefix();
            SetSfxPrefix( value );

            // otherItemOverrides is true here. If the spanning header item is pending update or
            // discarded and a prefix is being set, the spanning item is discarded instead of the
            // sfx item giving way.
            UpdatePrefixStorageItem<SfxPrefixStorageItem, SpanningHeaderStorageItem>( ref m_sfxPrefixStorageItem, ( value != null ),
                                                                            m_spanningHeaderStorageItem, true );
          }
        }
        finally
        {
          ReleaseReference( session );
        }
      }
    }

    public override ulong SplitSize
    {
      get
      {
        CheckIfDisposed();
        return m_splitSize;
      }
      set
      {
        // 0 turns splitting off. Any other value must be at least 65536: for example 65535 throws,
        // while 65536 passes on to the license check.
        if( ( value != 0 ) && ( value < (ulong)64 * 1024 ) )
          throw new ArgumentOutOfRangeException( "The split size cannot be smaller than 64k bytes." );

        if( value != 0 )
        {
          Licenser.VerifyLicense( FeatureID.Spanning );
        }

        CheckIfDisposed();

        ulong lastSplitSize = m_splitSize;

        // The |= keeps a change flagged even if the value is later set back. For example, setting
        // 100000 and then 0 before any AddReference still leaves the flag true.
        if( m_splitOrSpanChanged |= ( value != lastSplitSize ) )
        {
          m_splitSize = value;
        }
      }
    }

    public SplitNameFormat SplitNameFormat
    {
      get
      {
        CheckIfDisposed();
        return m_splitNameFormat;
      }
      set
      {
        CheckIfDisposed();

        if( !Enum.IsDefined( typeof( SplitNameFormat ), value ) )
          throw new ArgumentException( "Unknown split name format value.", "SplitNameFormat" );

        m_splitNameFormat = value;
      }
    }

    public SplitNameFormat ActiveSplitNameFormat
    {
      get
      {
        CheckIfDisposed();
        return m_activeSplitNameFormat;
      }
    }

    public override bool AllowSpanning
    {
      get
      {
        CheckIfDisposed();
        return m_allowSpanning;
      }
      set
      {
        if( value )
        {
          Licenser.VerifyLicense( FeatureID.Spanning );
        }

        CheckIfDisposed();

        bool lastSpanEnabled = m_allowSpanning;

        if( m_splitOrSpanChanged |= ( lastSpanEnabled != value ) )
        {
          m_allowSpanning = value;
        }
      }
    }

    /// <summary>
    /// The getter reflects the requested settings, not the parts on disk; assignments are ignored.
    /// </summary>
    public override bool IsSplittingOrSpanning
    {
      get
      {
        return ( this.SplitSize > 0 || this.AllowSpanning );
      }
      set
      {
      }
    }

    public override bool IsSplitOrSpanned
    {
      // uint.MaxValue means no end header has been read or written, and 0 means a single disk.
      // Only a higher last disk number counts as split.
      get
      {
        uint lastDiskNumber = this.LastDiskNumber;

        return ( ( lastDiskNumber != uint.MaxValue ) && ( lastDiskNumber != 0 ) );
      }
      set
      {
      }
    }

    /// <summary>
    /// MainFile is also the handler's key in mg_zipHandlerTable, which RemoveZipHandler and
    /// GetZipHandler(ZipHandler) rely on.
    /// </summary>
    public AbstractFile LastZipFile
    {
      get
      {
        CheckIfDisposed();
        return this.MainFile;
      }
    }

    /// <summary>
    /// Zero-based number of the disk holding the end header, or uint.MaxValue when there is no end
    /// header.
    /// </summary>
    public override uint LastDiskNumber
    {
      get
      {
        CheckIfDisposed();

        if( m_endHeader == null )
          return uint.MaxValue;

        return m_endHeader.DiskNumber;
      }
    }

    /// <summary>
    /// Set from the end header when it is read and after each storage update. ZipCommitFile
    /// compares against the disk count it captures to know which old parts to remove.
    /// </summary>
    public uint PreviousLastDiskNumber
    {
      get
      {
        CheckIfDisposed();
        return m_previousLastDiskNumber;
      }
    }

    public static ExtraHeaderList AvailableExtraHeaders
    {
      get
      {
        return mg_availableExtraHeaders;
      }
    }

    /// <summary>
    /// Clearing changes the shared static list, so once the license check fails, every handler gets
    /// an empty default list, because no shown code refills it.
    /// </summary>
    public static ExtraHeaderList DefaultExtraHeaders
    {
      get
      {
        // remove them directly from the list
        if( mg_defaultExtraHeaders.Count > 0 && !Licenser.AllowExtraHeaders )
        {
          mg_defaultExtraHeaders.Clear();
        }

        return mg_defaultExtraHeaders;
      }
    }

    public SfxPrefixStorageItem SfxPrefixStorageItem
    {
      get
      {
        return m_sfxPrefixStorageItem;
      }
    }

    public SpanningHeaderStorageItem SpanningHeaderStorageItem
    {
      get
      {
        return m_spanningHeaderStorageItem;
      }
    }

    public FolderPersistence DefaultFolderPersistence
    {
      get
      {
        return m_defaultFolderPersistence;
      }
      set
      {
        m_defaultFolderPersistence = value;
      }
    }

    /// <summary>
    /// Static, so one AES manager is shared by all handlers; null until a caller assigns one.
    /// </summary>
    public static IAesAlgorithmManager AesAlgorithmManager
    {
      get
      {
        return mg_aesAlgorithmManager;
      }
      set
      {
        mg_aesAlgorithmManager = value;
      }
    }

    public DisposableResourceManager DisposableResourceManager
    {
      get
      {
        return m_disposableResourceManager;
      }
    }

    public static IZipHeaderManager ZipHeaderManager
    {
      get
      {
        return mg_zipHeaderManager;
      }
    }

    public ZipMultiThreadManager MultiThreadManager
    {
      get
      {
        return m_multiThreadManager;
      }
      set
      {
        m_multiThreadManager = value;
      }
    }

    #region IZipFile Members

    /// <summary>
    /// The modify and stream variants below all route to this same base reference count; the
    /// session and stream arguments are ignored.
    /// </summary>
    public void AddRef( FileSystemEventsSession session )
    {
      AddReference();
    }

    public void AddRefModify( FileSystemEventsSession session )
    {
      this.AddRef( session );
    }

    public void AddRefStream( FileSystemEventsSession session )
    {
      this.AddRef( session );
    }

    public void Release( FileSystemEventsSession session )
    {
      base.ReleaseReference();
    }

    public void ReleaseModify( FileSystemEventsSession session )
    {
      this.Release( session );
    }

    public void ReleaseStream( FileSystemEventsSession session, Stream stream )
    {
      this.Release( session );
    }

    /// <summary>
    /// Any exception is swallowed so failing to query size or time never stops the central
    /// directory from being read; the fields then keep their previous values.
    /// </summary>
    public void OnReadingCentralDirectory( ISpannedStorage storage )
    {
      try
      {
        AbstractFile zipFile = storage.StorageFile;

        //Store initial size for Flush() test
        m_lastSize = zipFile.Size;
        m_lastWriteTime = zipFile.LastWriteDateTime;
      }
      catch
      {
      }
    }

    public void OnStorageOpenWrite( FileSystemEventsSession session, StorageItem item )
    {
    }

    public void OnStorageFileOpened( FileSystemEventsSession session )
    {
    }

    /// <summary>
    /// Promotes the cached comment header first, then always replaces m_endHeader with a copy, so
    /// the earlier instance stays unchanged.
    /// </summary>
    public Stream OnStorageFileModified( FileSystemEventsSession session, Stream stream )
    {
      if( m_endHeader == null )
      {
        m_endHeader = new EndHeader( m_cachedEndHeader );
        m_cachedEndHeader = null;
      }

      // Force new end header instance so the current instance can be used to copy zip comment on further update.
      m_endHeader = new EndHeader( m_endHeader );

      return stream;
    }

    /// <summary>
    /// After an update, the requested split format becomes the one describing the disk files, and
    /// the current last disk becomes the reference for the next commit.
    /// </summary>
    public void OnStorageUpdated( FileSystemEventsSession session )
    {
      m_activeSplitNameFormat = this.SplitNameFormat;
      m_previousLastDiskNumber = this.LastDiskNumber;
    }

    /// <summary>
    /// Uses the format of the parts currently on disk, not the requested one, to name the part to
    /// load.
    /// </summary>
    public void DoChangeDisk( ZipEventsSession session, Storage storage, ref uint diskNumber, DiskRequiredReason reason, ref AbstractFile storageFile )
    {
      DoChangeDisk( session, storage, ref diskNumber, this.LastDiskNumber, reason, m_activeSplitNameFormat, ref storageFile );
    }

    /// <summary>
    /// Builds the default part file, raises DiskRequired and loops until it has a usable file. For
    /// example, reading diskNumber 1 of archive.zip with the WinZip format proposes archive.z02 and
    /// reports disk 2, since the event numbers disks from 1. With no session and a missing file,
    /// the second pass sees Action set to Fail and throws.
    /// </summary>
    public void DoChangeDisk( ZipEventsSession session, Storage storage, ref uint diskNumber, uint lastDiskNumber, DiskRequiredReason reason,
                              SplitNameFormat splitNameFormat, ref AbstractFile storageFile )
    {
      DiskRequiredAction action = DiskRequiredAction.Fail;

      // action = Continue, if:
      //          - a split name format is used
      //          - or the disk change is for updating the first disk
      if( splitNameFormat != SplitNameFormat.None || ( reason == DiskRequiredReason.Updating && ( diskNumber == 0 || storage.CurrentDiskNumber == 0 || !storage.HaveCurrentDiskNumber ) ) )
      {
        action = DiskRequiredAction.Continue;
      }

      // don't allow for such high split size.
      // it could cause overflows, at least in casts.
      ulong splitSize = storage.SplitSize;
      // The split size is passed to the event as a long, so values above long.MaxValue are
      // rejected before the cast.
      if( splitSize > (ulong)long.MaxValue )
      {
        throw new ArgumentOutOfRangeException( "A split size is higher than " + long.MaxValue.ToString( "X" ) + " bytes is not supported." );
      }

      long defaultSplitSize = (long)splitSize;

      AbstractFile defaultNextStorageFile = GetSplitFile( storageFile, lastDiskNumber, diskNumber, splitNameFormat );

      DiskRequiredEventArgs args = new DiskRequiredEventArgs( reason, defaultNextStorageFile,
        checked( (int)( diskNumber + 1 ) ), defaultSplitSize, action );

      //allow internal while user retried with bad inputs
      while( true )
      {
        if( session != null )
        {
          session.OnDiskRequired( args );
        }

        if( args.Action == DiskRequiredAction.Fail )
        {
          throw new ZipIOException( "The required disk was not inserted or the required zip file part was not provided." );
        }

        // A split size changed in the event handler replaces m_splitSize. The checked cast throws
        // if the handler set a negative size.
        if( args.SplitSize != defaultSplitSize )
        {
          m_splitSize = checked( (ulong)args.SplitSize );
        }

        // Only a read needs the file to exist. Updating, renaming or deleting accept whatever file
        // the handler chose.
        if( reason != DiskRequiredReason.Reading || args.ZipFile.Exists )
        {
          storageFile = args.ZipFile;
          break;
        }

        // Restaure original action value to fail loop, or continue to allow user to retry.
        args.Action = DiskRequiredAction.Fail;
      }
    }

    public ZipItemHandlerToken GetItemToken( string fullName )
    {
      // This method is used by the Zip commands to pass to them an item token.
      // This is because they require an AbstractFolder, AbstractFile or AbstractZipItem.
      // And since the item handlers are not these object, they have to be encapsulated
      // inside those classic objects.
      return new ZipItemHandlerToken( this.GetItem( fullName, false ) as ZipItemHandler );
    }

    /// <summary>
    /// Returns null when the given exception should be used as it is, after filling in a missing
    /// ZipFile or Item. Otherwise it returns a wrapper: NotSupportedException becomes
    /// FileSystemNotSupportedException, and any non-public exception becomes
    /// FileSystemInternalException.
    /// </summary>
    public static Exception PrepareException( Exception exception, FileSystemItem item, AbstractFile zipFile )
    {
      FileSystemException fsException = exception as FileSystemException;
      if( fsException != null )
      {
        // Fill in missing invariant properties.
        ZipException zipException = exception as ZipException;
        if( zipException != null )
        {
          if( zipException.ZipFile == null )
          {
            zipException.ZipFile = zipFile;
          }
        }
        else
        {
          if( fsException.Item == null )
          {
            // This call refills the exception's protected item property with the item.
            fsException.Item = item;
          }
        }

        return null;
      }

      if( exception is System.NotSupportedException )
      {
        return new FileSystemNotSupportedException( item, exception );
      }

      if( Xceed.Utils.Exceptions.ExceptionFilter.IsPublicException( exception ) )
      {
        return null;
      }

      return new FileSystemInternalException( item, exception );
    }

    #endregion

    #region "Handler-requestable" Members !!! Not the Session Zip Execution methods

    /// <summary>
    /// DeduceSplitNameFormat may replace zipFile with the last part file of a split archive, so
    /// that part is used both as the key and as the handler's file. An existing handler is returned
    /// with its count incremented; the session and the newly deduced format are then ignored.
    /// </summary>
    public static ZipHandler GetZipHandler( FileSystemEventsSession session, AbstractFile zipFile )
    {
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );

      SplitNameFormat splitNameFormat = DeduceSplitNameFormat( ref zipFile );

      // must not be a MarshalByRefObject, since we don't want the handler to be transparantly cross-appdomain!
      object hashKey = zipFile;

      lock( mg_zipHandlerTable.SyncRoot )
      {
        if( mg_zipHandlerTable.Contains( hashKey ) )
        {
          ZipHandler zipHandler = (ZipHandler)mg_zipHandlerTable[hashKey];

          // Don't call zipHandler.AddRef(). Instead, directly increment the zipHandler reference count.
          zipHandler.AddHandlerReference();
          return zipHandler;
        }

        ZipHandler newZipHandler = new ZipHandler( session, zipFile, splitNameFormat );

        mg_zipHandlerTable.Add( hashKey, newZipHandler );

        try
        {
          // Refresh runs inside the table lock, so a second caller for any zip file waits until
          // this archive has been read.
          newZipHandler.Refresh( session );
        }
        catch
        {
          // A zip file that could not be read is not kept as an empty one: the next caller reads it again.
          mg_zipHandlerTable.Remove( hashKey );
          throw;
        }

        return newZipHandler;
      }
    }

    /// <summary>
    /// Never creates a handler. The handler must already be registered under its LastZipFile,
    /// otherwise this throws; only the handler count is incremented.
    /// </summary>
    public static ZipHandler GetZipHandler( ZipHandler handler )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      object hashKey = handler.LastZipFile;

      lock( mg_zipHandlerTable.SyncRoot )
      {
        if( !mg_zipHandlerTable.Contains( hashKey ) )
        {
          throw new FileSystemInternalException( "Missing ZipHandler in main table." );
        }

        // This will increment the counter of FileSystemWrappers that are calling us.
        // Useful for Externally Owned ZipFileWrappers( Example: the ZipProject )
        handler.AddHandlerReference();

        return handler;
      }
    }

    /// <summary>
    /// Re-keys a handler whose main file changes. Both checks ensure the old key maps to exactly
    /// this handler before it is moved to the new key.
    /// </summary>
    public static void UpdateZipHandlerKey( ZipHandler handler, AbstractFile oldZipFile, AbstractFile newZipFile )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      if( oldZipFile == null )
        throw new ArgumentNullException( "oldZipFile" );

      if( newZipFile == null )
        throw new ArgumentNullException( "newZipFile" );

      object hashKey = oldZipFile;

      lock( mg_zipHandlerTable.SyncRoot )
      {
        if( !mg_zipHandlerTable.Contains( hashKey ) )
        {
          throw new FileSystemInternalException( "Missing ZipHandler in main table." );
        }

        if( ( (ZipHandler)mg_zipHandlerTable[hashKey] ) != handler )
        {
          throw new FileSystemInternalException( "Invalid ZipHandler in main table." );
        }

        mg_zipHandlerTable.Remove( hashKey );

        hashKey = newZipFile;
        mg_zipHandlerTable.Add( hashKey, handler );
      }
    }

    /// <summary>
    /// A disposed handler returns quietly. Otherwise the count drops by one, and only the release
    /// that brings it to zero removes and disposes the handler.
    /// </summary>
    public static void RemoveZipHandler( ZipHandler handler )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      if( handler.m_disposed )
        return;

      // no need for synchronization here, as long as mg_zipHandlerTable is synchronized,
      // since handler will always be tied to a single hashKey at any time.
      object hashKey = handler.LastZipFile;

      lock( mg_zipHandlerTable.SyncRoot )
      {
        if( !mg_zipHandlerTable.Contains( hashKey ) )
        {
          throw new FileSystemInternalException( "Missing ZipHandler in main table." );
        }

        if( ( (ZipHandler)mg_zipHandlerTable[hashKey] ) != handler )
        {
          throw new FileSystemInternalException( "Invalid ZipHandler in main table." );
        }

        // Decrement the counter of FileSystemWrappers that had called us.
        // Useful for Externally Owned ZipFileWrappers( Example: the ZipProject )
        if( handler.ReleaseHandlerReference() )
        {
          mg_zipHandlerTable.Remove( hashKey );
          handler.Dispose();
        }
      }
    }

    /// <summary>
    /// Disposes every registered handler whatever its reference count, then empties the table.
    /// </summary>
    public static void ClearZipHandlers()
    {
      if( mg_zipHandlerTable != null )
      {
        lock( mg_zipHandlerTable.SyncRoot )
        {
          foreach( ZipHandler handler in mg_zipHandlerTable.Values )
          {
            handler.Dispose();
          }

          mg_zipHandlerTable.Clear();
        }
      }
    }

    #endregion

    #region Storage Handling Members

    protected override Storage CreateStorage( AbstractFile file )
    {
      return new ZipStorage( this, file );
    }

    /// <summary>
    /// Each prefix storage gets a new temporary file from TempFolder.
    /// </summary>
    public override Storage CreateNewPrefixStorage()
    {
      AbstractFile file = this.TempFolder.CreateTempFile();
      return new ZipPrefixStorage( this, file );
    }

    protected override StorageItemHandler CreateItemHandler( StorageItem item )
    {
      return new ZipItemHandler( this, (ItemHeader)item );
    }

    protected override StorageItemHandler CreateItemHandler( string fullName, bool exists )
    {
      return new ZipItemHandler( this, fullName, exists );
    }

    protected override StorageItemHandler CreateRootItemHandler()
    {
      return new ZipItemHandler( this, Xceed.Utils.Paths.Path.DirectorySeparatorString );
    }

    public override CommitFile CreateNewCommitFile( AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      return new ZipCommitFile( this, matchingFile, alternateWorkingFolder );
    }

    public override CommitFile CreateNewCommitFile( FileSystemEventsSession session, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
    {
      return new ZipCommitFile( session, this, storage, diskNumber, alternateWorkingFolder );
    }

    public override Stream CreateNewStorageStream( FileSystemEventsSession session, ISpannedStorage storage, Stream innerStream, bool writing )
    {
      return new ZipStorageStream( this, session, storage, innerStream, writing );
    }

    public override void RenameItem( StorageItemHandler itemHandler, string currentFullName, string newFullName )
    {
      base.RenameItem( itemHandler, currentFullName, newFullName );
    }

    #endregion

    protected override Stream OnPreparingRefreshStream( FileSystemEventsSession session, FileShare share, Stream stream )
    {
      return base.OnPreparingRefreshStream( session, share, stream );
    }

    /// <summary>
    /// Example: an archive whose end header says disk 3 can split even with split size 0 and
    /// spanning off. Disk 0 (single file) and uint.MaxValue (no end header) do not count.
    /// </summary>
    public override bool CanSplit
    {
      get
      {
        // splitting is possible if spanning support is enabled to concatenate zip files
        // or if splitting is enabled explicitly
        // of if the zip has open disks
        return ( ( m_splitSize > 0 ) || m_allowSpanning || ( ( this.LastDiskNumber > 0 ) && ( this.LastDiskNumber != uint.MaxValue ) ) );
      }
    }

    protected override void OnFirstReference( FileSystemEventsSession session )
    {
    }

    /// <summary>
    /// Resets the resource manager instead of disposing it, so the handler stays usable after its
    /// last operation ends.
    /// </summary>
    protected override void OnFinalRelease( FileSystemEventsSession session )
    {
      if( m_disposableResourceManager != null )
      {
        m_disposableResourceManager.Reset();
      }
    }

    /// <summary>
    /// The base count is raised first because UpdatePrefixStorageItem only acts while
    /// ReferenceCount is above zero.
    /// </summary>
    public override void AddReference()
    {
      base.AddReference();

      // If a handler property was changed and calls ZipFileHandler.AddRef( ... ),
      // the instance of the ZipFilePrefixStorageItem is actually changed at the end of ZipFile.AddRef( ... ).
      if( m_splitOrSpanChanged )
      {
        m_splitOrSpanChanged = false;

        // Need to change the instance and update the storage.
        UpdatePrefixStorageItem<SpanningHeaderStorageItem, SfxPrefixStorageItem>( ref m_spanningHeaderStorageItem, ( ( m_splitSize != 0 ) || ( m_allowSpanning == true ) ), m_sfxPrefixStorageItem );
      }
    }

    /// <summary>
    /// Sets up byte progress, then writes the central directory and end records through a
    /// TransientStream. IO failures from both steps come back as ZipIOException naming MainFile.
    /// </summary>
    public void Flush( FileSystemEventsSession session, ISpannedStorage storage, Stream stream, ISpannedStream spannedStream )
    {
      CheckIfDisposed();
      try
      {
        MoveFilesToKeep( session );


        stream = new TransientStream( stream );
        BinaryWriter writer = new BinaryWriter( stream );

        try
        {
          this.WriteZipToStream( session, storage, writer );
        }
        finally
        {
          // Closing the writer also closes the TransientStream it wraps, even when writing failed.
          writer.Close();
        }
      }
      catch( FileSystemIOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
      catch( IOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
    }

    /// <summary>
    /// Drops the end header and both prefix items and clears the pending split or span flag before
    /// the base class resets its contents.
    /// </summary>
    protected override void ResetContents()
    {
      m_endHeader = null;

      // ClearSfxPrefix will reset the sfx storage item.
      ClearSfxPrefix();
      m_sfxPrefixStorageItem = null;

      m_splitOrSpanChanged = false;

      m_spanningHeaderStorageItem = null;

      base.ResetContents();
    }

    /// <summary>
    /// Example with backup.zip: it checks backup.z01, then backup.zip.z01, then backup.z02. The
    /// extension must be longer than one character so Substring(0, 2) works; a name with no real
    /// extension gives SplitNameFormat.None.
    /// </summary>
    private static SplitNameFormat DeduceSplitNameFormat( ref AbstractFile zipFile )
    {
      // try to find a split file looking like PkZip first
      string baseFileName = Path.GetFileNameWithoutExtension( zipFile.Name );

      string extension = Path.GetExtension( zipFile.Name );

      if( extension.Length > 1 )
      {
        // by opening the first zip, before the GetZipHandler, ( see ZipFile.CreateObjectForFile() ), we have checked if the file exists.
        AbstractFolder parentFolder = zipFile.ParentFolder;

        // check that only one file with .ext.01 exists or that only one file names ext1 exists ( always .z01 in one case, .002 in other, never .012 for example )
        // try winzip style first...
        if( parentFolder.GetFile( baseFileName + extension.Substring( 0, 2 ) + "01" ).Exists )
        {
          return SplitNameFormat.WinZip;
        }

        // ...then pkzip...
        if( parentFolder.GetFile( zipFile.Name + extension.Substring( 0, 2 ) + "01" ).Exists )
        {
          return SplitNameFormat.PkZip;
        }

        // ...then ZipActiveX...
        AbstractFile zipActiveXSecondDiskFile = parentFolder.GetFile( baseFileName + extension.Substring( 0, 2 ) + "02" );
        // For the XceedZipActiveX format, a numeric extension such as .z03 means a part file was
        // opened and it is kept. A non-numeric one such as .zip (where "ip" fails to parse) means
        // the first file was opened, so the highest-numbered part is searched for.
        if( zipActiveXSecondDiskFile.Exists )
        {
          bool last;
          int zipActiveXLast;
          AbstractFile zipActiveXLastDiskFile;

          last = true;
          try
          {
            Int32.Parse( extension.Substring( 2 ) );
            last = false;
          }
          catch
          {
          }

          if( last )
          {
            // ZipActiveX ( not .NET ), if split size are high enough, may write more than .z99.
            // We need to find the last one then.
            AbstractFile[] zipActiveXLastDisks;
            int disk;

            zipActiveXLast = 2;
            zipActiveXLastDisks = parentFolder.GetFiles( false, baseFileName + extension.Substring( 0, 2 ) + "*" );
            zipActiveXLastDiskFile = zipActiveXSecondDiskFile;
            foreach( AbstractFile diskFile in zipActiveXLastDisks )
            {
              try
              {
                // For backup.z05 the text after "backup.z" is "05", so disk 5. Names that do not
                // parse, such as backup.zip, are skipped.
                disk = Int32.Parse( diskFile.Name.Substring( baseFileName.Length + 2 ) );
                if( disk > zipActiveXLast )
                {
                  zipActiveXLast = disk;
                  zipActiveXLastDiskFile = diskFile;
                }
              }
              catch
              {
              }
            }

            // Changes the caller's zipFile, so GetZipHandler keys and opens the handler on the
            // last part file.
            zipFile = zipActiveXLastDiskFile;
          }

          return SplitNameFormat.XceedZipActiveX;
        }
      }

      return SplitNameFormat.None;
    }

    #region Start Read portion

    /// <summary>
    /// The stream must be readable and seekable because the search runs backward from the end and
    /// the Zip64 records are reached by absolute seeks.
    /// </summary>
    internal EndHeader ReadEndHeader( BinaryReader reader, Stream stream, ISpannedStream spannedStream )
    {
      CheckIfDisposed();

      if( reader == null )
        throw new ArgumentNullException( "reader" );

      if( stream == null )
        throw new ArgumentNullException( "stream" );

      if( !stream.CanRead )
        throw new ArgumentException( "The stream must be readable.", "stream" );

      if( !stream.CanSeek )
        throw new ArgumentException( "The stream must be seekable.", "stream" );

      try
      {
        // Move to the end of the stream and look for the signature backward.
        stream.Seek( 0, SeekOrigin.End );

        StreamSearcher searcher = new StreamSearcher( stream );

        // Searches backward from the end for the end header signature. EndHeader is then built
        // from the reader, so it reads from wherever the search leaves the stream.
        if( !searcher.ReverseFind( 101010256 ) )
          throw new InvalidZipStructureException( "The zip end header signature could not be found in the zip file.", this.MainFile );

        m_endHeader = new EndHeader( reader );

        // cache disk number. This is updated in the ZipHandler.Flush()
        m_previousLastDiskNumber = m_endHeader.DiskNumber;

        if( m_endHeader.Zip64Format )
        {
          // verify license access for Zip64
          Licenser.VerifyLicense( FeatureID.Zip64 );

          // The Zip64 locator is searched backward from four bytes before the offset recorded for
          // the end header.
          stream.Seek( m_endHeader.Offset - 4, SeekOrigin.Begin );

          if( searcher.ReverseFind( EndHeader.Zip64LocatorSignature, true ) )
          {
            m_endHeader.ReadZip64EndLocator( reader );

            // Reading the locator can change Zip64Format, so it is checked again before the Zip64
            // end header is looked for.
            if( m_endHeader.Zip64Format )
            {
              // If Zip64 End Header is not on the last disk,
              // Change the current working disk to the disk mnumber Zip64 End Header is on.
              if( m_endHeader.DiskNumber != m_endHeader.Zip64EndHeaderDiskNumber )
              {
                spannedStream.ChangeDisk( m_endHeader.Zip64EndHeaderDiskNumber, ( Xceed.Utils.Storage.DiskRequiredReason )DiskRequiredReason.Reading );
              }

              stream.Seek( m_endHeader.Zip64EndHeaderOffset, SeekOrigin.Begin );
              
              // A short read (end of stream) and a wrong signature both throw the same
              // InvalidZipStructureException.
              byte[] buffer = reader.ReadBytes( 4 );

              if( buffer.Length != 4 )
                throw new InvalidZipStructureException( "Could not find a Zip64 End Header where one was expected.", this.MainFile );

              if( BitConverter.ToInt32( buffer, 0 ) != EndHeader.Zip64Signature )
                throw new InvalidZipStructureException( "Could not find a Zip64 End Header where one was expected.", this.MainFile );

              m_endHeader.ReadZip64EndHeader( reader );
            }
          }
        }

        return m_endHeader;
      }
      catch( FileSystemIOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
      catch( IOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
    }
    #endregion

    #region Start Write portion

    /// <summary>
    /// Moves no files; it only gives the session the byte total of existing files when byte
    /// progress is wanted. WriteZipToStream later sets totals again from CalculateTotals.
    /// </summary>
    private void MoveFilesToKeep( FileSystemEventsSession session )
    {
      ZipEventsSession zipSession = session as ZipEventsSession;

      if( ( zipSession != null ) && ( zipSession.Events.WantsGatheringZipContentByteProgression ) )
      {
        // Initialize who many bytes will be the content of the new zip file.
        zipSession.InitializeTotalBytes( this.CountBytesToKeep() );
      }

      return;
    }

    /// <summary>
    /// Sums compressed sizes of existing files only; folders add nothing. The checked addition
    /// throws OverflowException instead of wrapping.
    /// </summary>
    private long CountBytesToKeep()
    {
      long bytesToKeep = 0;
      foreach( ZipItemHandler zipItemHandler in this.ItemHandlers )
      {
        if( ( zipItemHandler.Exists ) && ( !zipItemHandler.IsFolder ) )
        {
          bytesToKeep = checked( bytesToKeep + zipItemHandler.CompressedSize );
        }
      }
      return bytesToKeep;
    }

    /// <summary>
    /// The four counters are set to zero first, so after a write their values depend only on this
    /// write.
    /// </summary>
    private void WriteZipToStream( FileSystemEventsSession session, ISpannedStorage storage, BinaryWriter writer )
    {
      CheckIfDisposed();

      if( writer == null )
        throw new ArgumentNullException( "writer" );

      m_folderCount = 0;
      m_fileCount = 0;
      m_compressedSizeTotal = 0;
      m_uncompressedSizeTotal = 0;

      ZipEventsSession zipSession = session as ZipEventsSession;

      try
      {
        //----------------------
        // Initialize Write Stage
        //----------------------

        if( zipSession != null )
        {
          long totalItems = 0;
          long totalBytes = 0;

          // Totals are worked out before the session is told that building items is done, so
          // progress is set before any header is written.
          CalculateTotals( ref totalItems, ref totalBytes );

          zipSession.InitializeTotalItems( totalItems );
          zipSession.InitializeTotalBytes( totalBytes );
        }

        if( zipSession != null )
          zipSession.OnBuildingZipItemCompletion();

        // A new ZipFile should always has default TextEncoding and UnicodeUsagePolicy
        // But a ZipFile opened must keep is TextEncoding and UnicodeUsagePolicy
        Stream baseStream;
        // A comment set before any read is carried over from the cached header here, as in
        // OnStorageFileModified.
        if( m_endHeader == null )
        {
          m_endHeader = new EndHeader( m_cachedEndHeader );
          m_cachedEndHeader = null;
        }

        // These central directory fields are zeroed before WriteCentralDirectory passes
        // m_endHeader to each item's WriteCentralHeader, so values from an earlier write are not
        // kept.
        m_endHeader.CentralDirectoryOffset = 0;
        m_endHeader.CentralDirectorySize = 0;

        m_endHeader.CentralDiskNumber = 0;
        m_endHeader.CentralHeadersCurrentDisk = 0;
        m_endHeader.CentralHeadersTotal = 0;

        //'writer' is in fact a 'TransientStream' not an IZipStream, it's an expected/known case.
        WriteCentralDirectory( storage, writer );
        baseStream = writer.BaseStream;

        m_endHeader.DiskNumber = storage.CurrentDiskNumber;

        if( m_endHeader.Zip64Format )
        {
          // verify license access for Zip64
          Licenser.VerifyLicense( FeatureID.Zip64 );

          //Write the Zip64 Header
          m_endHeader.Zip64EndHeaderDiskNumber = storage.CurrentDiskNumber;
          // The offset is taken before writing. If the record spills onto the next part, it is
          // written again at position 0 of that part with a zero offset. For example, a record
          // starting at 65530 in a 64K part ends on the next disk, where it is rewritten from its
          // start.
          m_endHeader.Zip64EndHeaderOffset = baseStream.Position;
          m_endHeader.WriteZip64EndHeader( baseStream );

          // Handle the case where it might span
          if( m_endHeader.Zip64EndHeaderDiskNumber != storage.CurrentDiskNumber )
          {
            m_endHeader.Zip64EndHeaderDiskNumber = storage.CurrentDiskNumber; //should be already set...
            m_endHeader.CentralHeadersCurrentDisk = 0;
            m_endHeader.Zip64EndHeaderOffset = 0;

            // Write it again at the same position it should have been.
            long previousPosition = writer.BaseStream.Position;
            writer.Seek( 0, SeekOrigin.Begin );
            m_endHeader.WriteZip64EndHeader( baseStream );

            // The second write must stay on the same disk and end where the first write ended,
            // otherwise the record did not fit and the write fails.
            if( m_endHeader.Zip64EndHeaderDiskNumber != storage.CurrentDiskNumber || baseStream.Position != previousPosition )
            {
              //this exception should never happen... but do not leave it completely silent for now
              throw new FileSystemInternalException( "The Zip64 ending header spanned on the last disk and could not be rewritten to the same position." );
            }
          }
        }

        // NOTE: At this point in the write process, prepare endHeader fields for writing.
        m_endHeader.DiskNumber = storage.CurrentDiskNumber;
        // The end header's own offset is recorded just before writing it, and is written again as
        // 0 if the header ends up on the next disk.
        m_endHeader.Offset = baseStream.Position;
        m_endHeader.WriteToStream( baseStream );

        // Handle the case where it might span
        if( m_endHeader.DiskNumber != storage.CurrentDiskNumber )
        {
          // if storageDisknumber != storage.brokenCurrentStorageDiskNumber, we went too far
          //in the process and must fix the header and rewrite it.
          m_endHeader.DiskNumber = storage.CurrentDiskNumber; //should be already set...
          m_endHeader.CentralHeadersCurrentDisk = 0;
          m_endHeader.Offset = 0;

          // Write it again at the same position it should have been.
          long previousPosition = writer.BaseStream.Position;
          writer.Seek( 0, SeekOrigin.Begin );
          m_endHeader.WriteToStream( baseStream );

          if( m_endHeader.DiskNumber != storage.CurrentDiskNumber || baseStream.Position != previousPosition )
          {
            //this exception should never happen... but do not leave it completely silent
            throw new FileSystemInternalException( "The ending header spanned on the last disk and could not be rewritten to the same position." );
          }
        }
      }
      catch( FileSystemIOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
      catch( IOException ioEx )
      {
        throw new ZipIOException( this.MainFile, ioEx );
      }
    }

    /// <summary>
    /// Counts existing files and persistent folders, including a persistent root, which
    /// WriteCentralDirectory does not write. The checked additions throw on overflow.
    /// </summary>
    private void CalculateTotals( ref long totalItems, ref long totalBytes )
    {
      foreach( ZipItemHandler item in this.ItemHandlers )
      {
        if( item.Exists )
        {
          if( ( !item.IsFolder ) || item.FolderPersistent )
          {
            // the assumption is that an item will not go out of existence before
            // the zip is saved (so checking exist should be sufficient).
            totalItems = checked( totalItems + 1 );
            totalBytes = checked( totalBytes + item.CompressedSize );
          }
        }
      }
    }

    /// <summary>
    /// Writes in ItemHandlers order and skips null handlers, items that no longer exist,
    /// non-persistent folders and the root folder.
    /// </summary>
    private void WriteCentralDirectory( ISpannedStorage storage, BinaryWriter writer )
    {
      if( writer == null )
        throw new ArgumentNullException( "writer" );

      foreach( ZipItemHandler itemHandler in this.ItemHandlers )
      {
        // Write the ZipEntry record.
        if( ( itemHandler != null ) && ( itemHandler.Exists ) )
        {
          if( ( !itemHandler.IsFolder ) || ( itemHandler.FolderPersistent && !itemHandler.IsRootFolder ) )
          {
            itemHandler.WriteCentralHeader( storage, writer.BaseStream, m_endHeader );
          }
        }
      }
    }

    #endregion

    #region Sfx support methods

    /// <summary>
    /// Unsubscribes before dropping the prefix so the old prefix no longer marks this archive
    /// dirty. The storage item is kept but set to Discarded so the next update removes it.
    /// </summary>
    private void ClearSfxPrefix()
    {
      Xceed.Zip.Sfx.INotifyChanges previousSfxPrefix = m_sfxPrefix;

      // Remove event to detach from previous context.
      if( previousSfxPrefix != null )
      {
        previousSfxPrefix.Changed -= new Xceed.Zip.Sfx.ChangedEventHandler( SfxPrefixChanged );
      }

      m_sfxPrefix = null;

      // Discard the item properly, if any.
      if( m_sfxPrefixStorageItem != null )
      {
        m_sfxPrefixStorageItem.State = StorageItemState.Discarded;
      }
    }

    /// <summary>
    /// Creates the storage item only once. A discarded item left by ClearSfxPrefix is reused and
    /// later set back to NeedUpdate by UpdatePrefixStorageItem.
    /// </summary>
    internal void SetSfxPrefix( Xceed.Zip.Sfx.SfxPrefix prefix )
    {
      Xceed.Zip.Sfx.INotifyChanges notifyChanges = prefix;

      if( notifyChanges != null )
      {
        notifyChanges.Changed += new Xceed.Zip.Sfx.ChangedEventHandler( SfxPrefixChanged );
      }

      m_sfxPrefix = prefix;

      // Attach to storage if new.
      if( ( prefix != null ) && ( m_sfxPrefixStorageItem == null ) )
      {
        m_sfxPrefixStorageItem = new SfxPrefixStorageItem( this );
        m_sfxPrefixStorageItem.Location.Storage = MainStorage;
      }
    }

    /// <summary>
    /// Runs when the attached prefix reports a change. It marks the sfx item for rewrite and flags
    /// it to MainStorage while holding a reference.
    /// </summary>
    private void SfxPrefixChanged( object sender, EventArgs e )
    {
      // By using an empty session, we ensure to serialize access from now on.
      FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

      AddReference();
      try
      {
        m_sfxPrefixStorageItem.State = StorageItemState.NeedUpdate;
        MainStorage.RequiresUpdate( m_sfxPrefixStorageItem );
      }
      finally
      {
        ReleaseReference( session );
      }
    }
    #endregion

    #region Volume support

    /// <summary>
    /// Example: archive.zip in three parts (lastDiskNumber 2) with WinZip naming. Disk 0 maps to
    /// archive.z01, disk 1 to archive.z02, and disk 2 is the last one, so it keeps archive.zip.
    /// </summary>
    private AbstractFile GetSplitFile( AbstractFile zipFile, uint lastDiskNumber, uint currentDiskNumber, SplitNameFormat splitNameFormat )
    {
      // No processing needed if splitting is not enabled.
      if( splitNameFormat == SplitNameFormat.None )
      {
        return zipFile;
      }

      string baseFileName = Path.GetFileNameWithoutExtension( zipFile.Name );
      string extension = Path.GetExtension( zipFile.Name );

      if( ( extension == null ) || ( extension.Length < 2 ) )
      {
        extension = ".zip";
      }

      // '+1' because disk number is zero based, file names are 1 based.
      currentDiskNumber++;
      // An unknown last disk (uint.MaxValue) wraps to 0 here, so no disk is treated as the last
      // one.
      lastDiskNumber++;

      if( ( currentDiskNumber == 1 ) && ( splitNameFormat == SplitNameFormat.XceedZipActiveX ) )
      {
        // For the XceedZipActiveX format the first part is named base plus ".zip", for example
        // archive.zip.
        baseFileName += ".zip";
      }
      else
      {
        // Check if we are at the last disk.
        if( ( lastDiskNumber != 0 ) && ( currentDiskNumber == lastDiskNumber ) )
        {
          // Winzip and Pkzip split formats keep the zip file's own name on the last disk.
          if( ( splitNameFormat == SplitNameFormat.PkZip ) || ( splitNameFormat == SplitNameFormat.WinZip ) )
          {
            return zipFile;
          }
        }

        // Create the split file name.
        if( splitNameFormat == SplitNameFormat.PkZip )
        {
          // For PkZip, disk 5 gives archive.zip.z05, while disk 100 gives archive.zip.100. Other
          // formats keep the short prefix, so disk 100 gives archive.z100.
          if( currentDiskNumber > 99 )
          {
            baseFileName = baseFileName + extension + "." + currentDiskNumber.ToString( "D2" );
          }
          else
          {
            baseFileName = baseFileName + extension + extension.Substring( 0, 2 ) + currentDiskNumber.ToString( "D2" );
          }
        }
        else
        {
          baseFileName = baseFileName + extension.Substring( 0, 2 ) + currentDiskNumber.ToString( "D2" );
        }
      }

      return zipFile.ParentFolder.GetFile( baseFileName );
    }
    #endregion

    /// <summary>
    /// Adds the zip-specific steps of a spanned commit: renaming earlier parts when the naming
    /// format changes, deleting stale parts, and fixing the name or key of the main file.
    /// </summary>
    internal class ZipCommitFile : SpannedCommitFile
    {
      private ZipHandler Handler;
      /// <summary>
      /// The last disk number captured before the commit. It stays 0 when the constructor taking a
      /// matching file is used.
      /// </summary>
      private uint PreviousLastDisk;

      public ZipCommitFile( ZipHandler handler, AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
        : base( matchingFile, alternateWorkingFolder )
      {
        this.Handler = handler;
      }

      public ZipCommitFile( FileSystemEventsSession session, ZipHandler handler, ISpannedStorage storage, uint diskNumber, AbstractFolder alternateWorkingFolder )
        : base( session, storage, diskNumber, alternateWorkingFolder )
      {
        this.Handler = handler;
        // Captured before anything is written, so after the commit it can be compared with the new
        // last disk number.
        this.PreviousLastDisk = storage.LastDiskNumber;
      }

      protected override void OnSpannedCommitMovingWritingFiles( FileSystemEventsSession session, ISpannedStorage storage, System.Collections.Generic.IList<FilePair> matchingFiles )
      {
        base.OnSpannedCommitMovingWritingFiles( session, storage, matchingFiles );

        try
        {
          AbstractFile currentZipFile;

          uint splittedLastDisk = this.PreviousLastDisk;
          SplitNameFormat splittedNameFormat = this.Handler.m_activeSplitNameFormat;
          uint splittedNameFormatLastDisk = this.LastDiskNumber;
          SplitNameFormat splitNameFormat = this.Handler.SplitNameFormat;
          uint firstDiskWritten = this.FirstCommitDiskNumber;

          // Rename the disks written before the first committed disk
          // when the split name format changed.
          bool splitNameFormatChanged = ( ( ( splittedNameFormat != SplitNameFormat.None ) && ( splittedNameFormat != splitNameFormat ) ) );
          // Only disks before the first committed one keep their old names, so only they are
          // renamed to the new format's names.
          if( splitNameFormatChanged )
          {
            for( uint iDisk = 0; iDisk < firstDiskWritten; iDisk++ )
            {
              storage.ChangeDisk( session, iDisk, ( Xceed.Utils.Storage.DiskRequiredReason )DiskRequiredReason.Renaming );
              currentZipFile = storage.StorageFile;

              AbstractFile newFile = this.Handler.GetSplitFile( currentZipFile, this.LastDiskNumber, iDisk, this.Handler.SplitNameFormat );

              ItemExceptionAction action;

              do
              {
                action = ItemExceptionAction.Ignore;

                try
                {
                  currentZipFile.Name = newFile.Name;
                }
                catch( Exception ex )
                {
                  // The session chooses the outcome: Retry tries the rename again, Abort rethrows,
                  // and Ignore moves on to the next disk.
                  action = session.OnException( ex );

                  if( action == ItemExceptionAction.Abort )
                    throw;
                }
              }
              while( action == ItemExceptionAction.Retry );
            }
          }

          // Delete files left after last commit.
          // This code supports the case where Flush() is called multiple times and the commit operation decreases the disk count.
          bool lastDiskNumberDecrease = ( splittedLastDisk != uint.MaxValue && splittedLastDisk > this.LastDiskNumber );
          if( splitNameFormatChanged || lastDiskNumberDecrease )
          {
            // The range runs from the first committed disk through the previous last disk
            // inclusive. Failures are ignored so one missing part does not stop the others from
            // being deleted.
            for( uint iDisk = firstDiskWritten; iDisk <= splittedLastDisk; iDisk++ )
            {
              try
              {
                storage.ChangeDisk( session, iDisk, ( Xceed.Utils.Storage.DiskRequiredReason )DiskRequiredReason.Deleting );

                currentZipFile = storage.StorageFile;

                currentZipFile.Delete();
              }
              catch
              {
              }
            }
          }
        }
        catch( FileSystemIOException ioEx )
        {
          throw new ZipIOException( this.Handler.MainFile, ioEx );
        }
        catch( IOException ioEx )
        {
          throw new ZipIOException( this.Handler.MainFile, ioEx );
        }

      }

      protected override void OnSpannedCommitMovingWritingFile( FileSystemEventsSession session, ISpannedStorage storage, FilePair pair )
      {
        base.OnSpannedCommitMovingWritingFile( session, storage, pair );
      }

      protected override void OnSpannedCommitMoveWritingFilesCompleted( FileSystemEventsSession session, ISpannedStorage storage, System.Collections.Generic.IList<FilePair> matchingFiles )
      {
        base.OnSpannedCommitMoveWritingFilesCompleted( session, storage, matchingFiles );

        try
        {
          uint splittedLastDisk = this.PreviousLastDisk;
          SplitNameFormat splittedNameFormat = this.Handler.m_activeSplitNameFormat;

          // The last pair holds the last disk written, which carries the end header.
          AbstractFile zipFile = matchingFiles[matchingFiles.Count - 1].MatchingFile;

          if( this.Handler.SplitNameFormat == SplitNameFormat.PkZip || this.Handler.SplitNameFormat == SplitNameFormat.WinZip )
          {
            // WinZip and PkZip keep the last part under the main zip file's name, so it is moved
            // back over the main file.
            if( !zipFile.IsSameAs( this.Handler.MainFile ) )
            {
              // Move back the last disk to the main zip file's name.
              zipFile.MoveTo( this.Handler.MainFile, true ); //overwrite the old file.
              zipFile = this.Handler.MainFile;
            }
          }
          else
          {
            // The main file becomes the last written disk.
            ZipHandler.UpdateZipHandlerKey( this.Handler, this.Handler.MainFile, zipFile );
            this.Handler.MainFile = zipFile;
          }

        }
        catch( FileSystemIOException ioEx )
        {
          throw new ZipIOException( this.Handler.MainFile, ioEx );
        }
        catch( IOException ioEx )
        {
          throw new ZipIOException( this.Handler.MainFile, ioEx );
        }
      }
    }

    /// <summary>
    /// The checked increment throws OverflowException instead of wrapping to a negative count.
    /// </summary>
    private void AddHandlerReference()
    {
      m_referenceCount = checked( m_referenceCount + 1 );
    }

    /// <summary>
    /// Returns true only for the release that brings the count to zero; a release at zero throws.
    /// </summary>
    private bool ReleaseHandlerReference()
    {
      if( m_referenceCount == 0 )
      {
        throw new FileSystemInternalException( "Invalid ZipHandler reference count." );
      }

      return ( --m_referenceCount == 0 );
    }

    /// <summary>
    /// The overload with no override flag lets a pending or discarded other item take precedence.
    /// </summary>
    private void UpdatePrefixStorageItem<StorageItemType, OtherStorageItemType>( ref StorageItemType item, bool exists, OtherStorageItemType otherItem )
      where StorageItemType : StorageItem, new()
      where OtherStorageItemType : StorageItem, new()
    {
      // Default: Other items that need update all have priority, and the first item will be discarded.
      this.UpdatePrefixStorageItem<StorageItemType, OtherStorageItemType>( ref item, exists, otherItem, false );
    }

    /// <summary>
    /// Adds, rewrites or discards a prefix item, weighing it against the other prefix item. When
    /// the other item is pending update or discarded, this item is not kept, unless
    /// otherItemOverrides is true and this item is wanted; then the other item is discarded
    /// instead.
    /// </summary>
    private void UpdatePrefixStorageItem<StorageItemType, OtherStorageItemType>( ref StorageItemType item, bool exists, OtherStorageItemType otherItem, bool otherItemOverrides )
      where StorageItemType : StorageItem, new()
      where OtherStorageItemType : StorageItem, new()
    {
      Storage storage;

      StorageItemState otherItemState = StorageItemState.Unassigned;

      if( otherItem != null )
      {
        otherItemState = otherItem.State;
      }

      if( ( otherItemState == StorageItemState.NeedUpdate ) || ( otherItemState == StorageItemState.Discarded ) )
      {
        if( ( otherItemOverrides == true ) && ( exists == true ) )
        {
          this.UpdatePrefixStorageItem<OtherStorageItemType, StorageItemType>( ref otherItem, false, item, false );
        }
        else
        {
          // If other items need update or are discarded, they have precedence.
          exists = false;
        }
      }

      // If no item exists and none is wanted, there is nothing to create or discard.
      if( ( exists == false ) && ( item == null ) )
      {
        return;
      }

      // Get storage.
      if( item == null )
      {
        // A new item is put on MainStorage, while an existing item keeps the storage it was placed
        // on.
        item = new StorageItemType();
        storage = MainStorage;
      }
      else
      {
        storage = item.Location.Storage;
      }

      // If the item is not append to the storage and we have 0 references,
      // it already has been called to be removed and there is no need to wake it up.
      if( this.ReferenceCount > 0 )
      {
        if( exists == true )
        {
          item.State = StorageItemState.NeedUpdate;
          item.Location.Storage = storage;
          storage.RequiresUpdate( item );

          // Call open/dispose to pass into all the required code to update the state of the item.
          using( storage.OpenWrite( null, item ) )
          {
          }
        }
        else
        {
          item.State = StorageItemState.Discarded;
          storage.RequiresUpdate( item );
        }
      }
    }

    /// <summary>
    /// Gives callers the static caches, so every handler uses the same writer cache and transient
    /// data cache.
    /// </summary>
    private class GlobalZipHeaderManager : IZipHeaderManager
    {
      public ZipHeaderBinaryWriterCache ZipHeaderBinaryWriterCache
      {
        get
        {
          return ZipHandler.mg_zipHeaderBinaryWriterCache;
        }
      }

      public TransientDataCache TransientDataCache
      {
        get
        {
          return ZipHandler.mg_transientDataCache;
        }
      }
    }
  }
}
