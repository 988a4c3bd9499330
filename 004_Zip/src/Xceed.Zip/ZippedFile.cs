/*
 * Exposes one file entry inside a ZIP archive as an AbstractFile, so generic file-system code can
 * read, write, create, delete, rename and inspect it. Each instance holds a ZipHandler for the
 * archive plus the entry's full name, and every operation looks up the entry's ZipItemHandler by
 * that name, either through a disposable token or through GetItem bracketed by AddReference and
 * ReleaseReference. Public OpenRead and OpenWrite overloads validate arguments, create an events
 * session and funnel into the protected DoOpenRead and DoOpenWrite methods, which pass either
 * explicit or archive-default compression and encryption settings to the item handler. Caught
 * exceptions go through PrepareException, which may return a replacement to throw; a null result
 * rethrows the original with its stack intact.
 */
using System;

using System.IO;

using Xceed.Compression;

using Xceed.Utils.Exceptions;
using Xceed.Utils.IO;

using Xceed.Utils.Paths;
using Xceed.Utils.Storage;
using Xceed.Utils.Strings;

using Xceed.FileSystem;

using Path = Xceed.Utils.Paths.Path;

namespace Xceed.Zip
{
  // Represents a file inside a ZIP archive
  public class ZippedFile : AbstractFile, IFileOperationSourceHint
  {
    /// <summary>
    /// Handler for the archive that holds this entry; every property and operation reaches the
    /// entry's ZipItemHandler through it. It stays null if the public constructor fails to obtain
    /// one, which is why the finalizer checks for null.
    /// </summary>
    private ZipHandler m_zipHandler;

    /// <summary>
    /// Convenience constructor that uses FileSystemEvents.Empty and no user data, so path errors
    /// cannot be retried through events and are simply thrown.
    /// </summary>
    public ZippedFile( AbstractFile zipFile, string fileName )
      : this( FileSystemEvents.Empty, null, zipFile, fileName )
    {
    }

    /// <summary>
    /// Normalizes fileName into an absolute entry name inside zipFile and stores it in m_fullName;
    /// the entry itself does not have to exist yet.
    /// </summary>
    public ZippedFile( FileSystemEvents events, object userData, AbstractFile zipFile, string fileName )
    {
      m_fullName = string.Empty;
      Licenser.VerifyLicense();
      if( events == null )
        throw new ArgumentNullException( "events" );
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );
      if( fileName == null )
        throw new ArgumentNullException( "fileName" );

      // The session is needed both to obtain the handler and to let event handlers retry a bad
      // path in the loop below.
      FileSystemEventsSession session = events.CreateSession( this, userData );
      try
      {
        m_zipHandler = ZipHandler.GetZipHandler( session, zipFile );
      }
      catch( Exception exception )
      {
        // zipFile is passed explicitly because m_zipHandler is not yet assigned, so the
        // single-argument PrepareException, which reads LastZipFile from the handler, cannot be
        // used here.
        exception = PrepareException( exception, zipFile );
        if( exception != null )
          throw exception;

        throw;
      }

      // Holds a reference on the handler only while the name is validated; the finally block
      // releases it whether validation succeeds or throws.
      m_zipHandler.AddReference();
      try
      {
        // current keeps the caller's raw name; a Retry from OnPathException can replace it through
        // ref, and each pass restarts from that value.
        string current = fileName;

        bool repeat;
        do
        {
          repeat = false;
          fileName = current;
          try
          {
            // Only trailing whitespace is removed, so a name like "a.txt  " becomes "a.txt", while
            // leading spaces stay part of the name.
            fileName = fileName.TrimEnd();

            if( fileName.Length == 0 )
              throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

            // The invalid-character check runs only when no item with this name is found, so an
            // entry already in the archive under a name containing such characters can still be
            // opened.
            if( m_zipHandler.FindItem( fileName ) == null )
            {
              int invalidPosition;
              if( ( invalidPosition = fileName.IndexOfAny( InvalidChars ) ) != -1 )
              {
                Exception invalidCharacterException = new InvalidCharacterInPathException( fileName, invalidPosition,
                  InvalidChars, this );
                ThrowException.ThrowArgumentException( "The file name contains invalid characters.", "fileName",
                  invalidCharacterException );
              }
            }

            // Alternate separators are converted to the primary one before the folder and rooting
            // checks, so both separator styles are treated alike.
            fileName = fileName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

            // A name ending in a separator refers to a folder, which this class does not
            // represent.
            if( fileName.EndsWith( Path.DirectorySeparatorString ) )
              throw new ArgumentException( "The file name represents a folder.", "fileName" );

            // Entry names are kept rooted: "a.txt" becomes the separator followed by "a.txt", and
            // a name that already starts with a separator is left unchanged.
            if( !fileName.StartsWith( Path.DirectorySeparatorString ) )
              fileName = Path.DirectorySeparatorString + fileName;
          }
          catch( Exception exception )
          {
            // Retry loops back with whatever value the handler put into current; any other action
            // rethrows the exception.
            repeat = session.OnPathException( exception, this.GetType(), ref current ) == ItemExceptionAction.Retry;
            if( !repeat )
              throw;
          }
        } while( repeat );
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }

      // Assigned only after the loop succeeds, so a failed construction never leaves a partly
      // normalized name here.
      m_fullName = fileName;
    }

    /// <summary>
    /// Each read-only property below follows the same pattern: obtain a token for the entry, read
    /// one value from its item handler, and let the using block dispose of the token once the value
    /// is read.
    /// </summary>
    virtual public CompressionLevel CompressionLevel
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.CompressionLevel;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public CompressionMethod CompressionMethod
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.CompressionMethod;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public int Crc32
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // The handler's CRC value is cast to int, so CRCs at or above 2^31 come back as
            // negative numbers with the same bit pattern.
            return (int)itemToken.ItemHandler.Crc32;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public long CompressedSize
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.CompressedSize;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public string Comment
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.FileComment;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
      // Writes the entry comment through the item handler; no check here is made on the value
      // passed.
      set
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            itemToken.ItemHandler.FileComment = value;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public bool Encrypted
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.Encrypted;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public EncryptionMethod EncryptionMethod
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.EncryptionMethod;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public int EncryptionStrength
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.EncryptionStrength;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// Converts the handler's zero-based disk index to a one-based number: index 0 returns 1 and
    /// index 2 returns 3, while uint.MaxValue returns 0.
    /// </summary>
    virtual public int DiskNumber
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            uint diskNumber = itemToken.ItemHandler.DiskNumber;
            if( diskNumber == uint.MaxValue )
              return 0;
            return (int)diskNumber + 1;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// Reports which of the three supported extra headers are present on the entry, mapping each
    /// header signature to its flag; signatures not listed in the switch are ignored.
    /// </summary>
    public ExtraHeaders ExtraHeaders
    {
      get
      {
        ExtraHeaders extraHeaders = Zip.ExtraHeaders.None;

        // This getter and the setter below have no catch block, so exceptions here reach the
        // caller without going through PrepareException.
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          foreach( ExtraHeader header in itemToken.ItemHandler.ExtraHeaders )
          {
            switch( header.Signature )
            {
              case 0x5455:
                extraHeaders |= Zip.ExtraHeaders.ExtendedTimeStamp;
                break;

              case 0x000A:
                extraHeaders |= Zip.ExtraHeaders.FileTimes;
                break;

              case 0x554E:
                extraHeaders |= Zip.ExtraHeaders.Unicode;
                break;
            }
          }
        }

        return extraHeaders;
      }
      set
      {
        // Rejects any flag outside Unicode, FileTimes and ExtendedTimeStamp; masking with the
        // three flags and comparing to value detects extra bits.
        if( ( value & ( Zip.ExtraHeaders.Unicode | Zip.ExtraHeaders.FileTimes | Zip.ExtraHeaders.ExtendedTimeStamp ) ) != value )
          throw new System.ArgumentException( "Unknown extra header flag.", "DefaultExtraHeaders" );

        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          try
          {
            // Each of the three headers is synchronized the same way: added if requested and
            // missing, removed if not requested and present, and left alone otherwise.
            // ExtraHeadersChanged is called only when the list really changes.
            ZipItemHandler itemHandler = itemToken.ItemHandler;

            ExtraHeader unicodeHeader = itemHandler.ExtraHeaders.Find( 0x554E );
            if( ( value & Zip.ExtraHeaders.Unicode ) == Zip.ExtraHeaders.Unicode )
            {
              if( unicodeHeader == null )
              {
                itemHandler.ExtraHeaders.Add( new UnicodeExtraHeader() );
                itemHandler.ExtraHeadersChanged();
              }
            }
            else
            {
              if( unicodeHeader != null )
              {
                itemHandler.ExtraHeaders.Remove( unicodeHeader );
                itemHandler.ExtraHeadersChanged();
              }
            }

            ExtraHeader fileTimesHeader = itemHandler.ExtraHeaders.Find( 0x000A );
            if( ( value & Zip.ExtraHeaders.FileTimes ) == Zip.ExtraHeaders.FileTimes )
            {
              if( fileTimesHeader == null )
              {
                itemHandler.ExtraHeaders.Add( new FileTimesExtraHeader() );
                itemHandler.ExtraHeadersChanged();
              }
            }
            else
            {
              if( fileTimesHeader != null )
              {
                itemHandler.ExtraHeaders.Remove( fileTimesHeader );
                itemHandler.ExtraHeadersChanged();
              }
            }

            ExtraHeader extendedTimeStampHeader = itemHandler.ExtraHeaders.Find( 0x5455 );
            if( ( value & Zip.ExtraHeaders.ExtendedTimeStamp ) == Zip.ExtraHeaders.ExtendedTimeStamp )
            {
              if( extendedTimeStampHeader == null )
              {
                itemHandler.ExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
                itemHandler.ExtraHeadersChanged();

              }
            }
            else
            {
              if( extendedTimeStampHeader != null )
              {
                itemHandler.ExtraHeaders.Remove( extendedTimeStampHeader );
                itemHandler.ExtraHeadersChanged();
              }
            }
          }
          finally
          {
            // Runs in finally, so the archive is marked as needing an update even when no header
            // changed or a step above threw.
            m_zipHandler.RequiresUpdate();
          }
        }
      }
    }

    /// <summary>
    /// The archive file that holds this entry, as last recorded by the handler.
    /// </summary>
    public override AbstractFile HostFile
    {
      get
      {
        return m_zipHandler.LastZipFile;
      }
    }

    virtual public TextEncoding TextEncoding
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // The entry's LanguageEncoding flag selects Unicode; otherwise the default encoding is
            // reported.
            return itemToken.ItemHandler.LanguageEncoding ? TextEncoding.Unicode : TextEncoding.Default;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    virtual public UnicodeUsagePolicy UnicodeUsagePolicy
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // A set UnicodeOnNonASCIIOnly flag on the entry maps to NonASCIIOnly; otherwise Always
            // is reported.
            return itemToken.ItemHandler.UnicodeOnNonASCIIOnly ? UnicodeUsagePolicy.NonASCIIOnly : UnicodeUsagePolicy.Always;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    public long RelativeOffset
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // Offset of the entry's header within the archive, taken from the item's stored
            // location.
            return itemToken.ItemHandler.Item.Location.Offset;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    public long HeaderSize
    {
      get
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return itemToken.ItemHandler.Item.Location.HeaderSize;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// The OpenRead overloads chain down to the four-argument form, filling in FileShare.Read,
    /// FileSystemEvents.Empty and no user data as needed.
    /// </summary>
    public Stream OpenRead( string decryptionPassword )
    {
      return OpenRead( FileShare.Read, decryptionPassword );
    }

    public Stream OpenRead( FileShare share, string decryptionPassword )
    {
      return OpenRead( FileSystemEvents.Empty, null, share, decryptionPassword );
    }

    public Stream OpenRead( FileSystemEvents events, object userData, string decryptionPassword )
    {
      return OpenRead( events, userData, FileShare.Read, decryptionPassword );
    }

    /// <summary>
    /// Unlike the overridden DoOpenRead, this path uses the password supplied by the caller instead
    /// of the archive default.
    /// </summary>
    public Stream OpenRead( FileSystemEvents events, object userData, FileShare share, string decryptionPassword )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // Only FileShare.None or FileShare.Read are accepted for reading; for example,
      // FileShare.ReadWrite throws here.
      if( ( share != FileShare.None ) && ( share != FileShare.Read ) )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      // Marks this entry as the session's current item before the stream is opened.
      session.CurrentItem = this;

      // FileOptions.None is always passed from these public overloads.
      return DoOpenRead( session, share, decryptionPassword, FileOptions.None );
    }

    /// <summary>
    /// The shorter OpenWrite overloads forward to one of the two full forms below, using
    /// FileShare.None, FileSystemEvents.Empty and no user data as defaults.
    /// </summary>
    public Stream OpenWrite( bool overwrite, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return OpenWrite( overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
    }

    public Stream OpenWrite( CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength )
    {
      return OpenWrite( FileSystemEvents.Empty, null, compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength );
    }

    public Stream OpenWrite( bool overwrite, FileShare share, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return OpenWrite( FileSystemEvents.Empty, null, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
    }

    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return OpenWrite( events, userData, overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Lets the caller choose the encryption method and strength; overwrite is fixed at true and
    /// share at FileShare.None, so neither can be passed in.
    /// </summary>
    public Stream OpenWrite( FileSystemEvents events, object userData, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      // Reading Attributes goes through DoAttributes, so a read-only entry is refused before any
      // session is created.
      if( ( Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      session.CurrentItem = this;

      return DoOpenWrite( session, true, FileShare.None, null, false, null, compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength );
    }

    /// <summary>
    /// Requires overwrite to be true and share to be FileShare.None; any other value throws, and
    /// the encryption method used later is always Compatible with strength 0.
    /// </summary>
    public Stream OpenWrite( FileSystemEvents events, object userData, bool overwrite, FileShare share, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( !overwrite )
        throw new FileSystemNotSupportedException( this );

      if( ( Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      if( share != FileShare.None )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

      FileSystemEventsSession session = events.CreateSession( this, userData );
      session.CurrentItem = this;

      return DoOpenWrite( session, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Rooted, normalized name of the entry inside the archive; it is the key for every item lookup
    /// and is updated after a rename.
    /// </summary>
    private string m_fullName = string.Empty;

    /// <summary>
    /// Builds a ZippedFile directly from an existing handler; fullName is stored exactly as given,
    /// without the trimming or rooting done by the public constructor, so callers must pass an
    /// already normalized name.
    /// </summary>
    internal ZippedFile( ZipHandler handler, string fullName )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      m_zipHandler = ZipHandler.GetZipHandler( handler );
      m_fullName = fullName;
    }

    /// <summary>
    /// Returns the handler to ZipHandler when the object is collected; the null check covers a
    /// public constructor that threw before a handler was obtained.
    /// </summary>
    ~ZippedFile()
    {
      if( m_zipHandler != null )
        ZipHandler.RemoveZipHandler( m_zipHandler );
    }

    /// <summary>
    /// Name is the last path segment of m_fullName; ReplaceNull keeps a null result from reaching
    /// callers.
    /// </summary>
    protected override string DoName
    {
      get
      {
        try
        {
          return StringCheck.ReplaceNull( Path.GetFileNameSimple( m_fullName ) );
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
      // Renames by joining the parent's full name with the new name, then takes the handler's
      // resulting FullName so later lookups by m_fullName find the renamed entry.
      set
      {
        try
        {
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            string newName = itemToken.ItemHandler.ParentFullName + value;
            itemToken.ItemHandler.RenameTo( newName );
            m_fullName = itemToken.ItemHandler.FullName;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// Returns the cached name without touching the archive.
    /// </summary>
    protected override string DoFullName
    {
      get
      {
        try
        {
          return m_fullName;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// Members using GetItem take a handler reference only after the item is fetched and release it
    /// in finally, so the handler stays referenced just for the single access.
    /// </summary>
    protected override FileAttributes DoAttributes
    {
      get
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          return itemHandler.FileAttributes;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          itemHandler.FileAttributes = value;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// Entries always claim to carry a creation time, and last access time below likewise.
    /// </summary>
    protected override bool DoHasCreationDateTime
    {
      get
      {
        return true;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          return itemHandler.CreationDateTime;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          itemHandler.CreationDateTime = value;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override DateTime DoLastWriteDateTime
    {
      get
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          return itemHandler.LastModifiedDateTime;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      // DateTime.MinValue is ignored, so assigning it leaves the stored modification time
      // unchanged.
      set
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          if( value != DateTime.MinValue )
            itemHandler.LastModifiedDateTime = value;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        return true;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {

      get
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          return itemHandler.LastAccessDateTime;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          itemHandler.LastAccessDateTime = value;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// Builds a new parent object on each read rather than caching one.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      {
        try
        {
          string parentFullName = StorageItemHandler.GetParentFullName( m_fullName );
          // A parent name of length 1 is just the root separator, so a top-level entry gets the
          // ZipArchive itself as parent; deeper entries get a ZippedFolder for the parent path.
          if( parentFullName.Length == 1 )
            return new ZipArchive( m_zipHandler );

          return new ZippedFolder( m_zipHandler, parentFullName );
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// The root is always a new ZipArchive over the same handler.
    /// </summary>
    protected override AbstractFolder DoRootFolder
    {
      get
      {
        try
        {
          return new ZipArchive( m_zipHandler );
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    protected override bool DoExists
    {
      get
      {
        ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
        m_zipHandler.AddReference();
        try
        {
          return itemHandler.Exists;
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    protected override long DoSize
    {
      get
      {
        try
        {
          // The token is taken before the existence check, so it is disposed even when
          // ItemDoesNotExistException is thrown.
          using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            if( !base.Exists )
              throw new ItemDoesNotExistException( this );

            // Returns the uncompressed size, not the compressed one exposed by CompressedSize.
            return itemToken.ItemHandler.UncompressedSize;
          }
        }
        catch( Exception exception )
        {
          exception = PrepareException( exception );
          if( exception != null )
            throw exception;

          throw;
        }
      }
    }

    /// <summary>
    /// Used by the generic file-system path, which has no password parameter, so the archive's
    /// default decryption password is used.
    /// </summary>
    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      if( !base.Exists )
        throw new ItemDoesNotExistException( this );
      if( ( share != FileShare.None ) && ( share != FileShare.Read ) )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );

      return DoOpenRead( session, share, m_zipHandler.DefaultDecryptionPassword, fileOptions );
    }

    /// <summary>
    /// Shared by both read paths; the handler's UseUnsafeCompressionMethodVersions setting is
    /// forwarded with every open.
    /// </summary>
    virtual protected Stream DoOpenRead( FileSystemEventsSession session, FileShare share, string decryptionPassword, FileOptions fileOptions )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        return itemHandler.OpenRead( session, share, decryptionPassword, m_zipHandler.UseUnsafeCompressionMethodVersions );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Generic overwrite path; routes through the interface method with no source hint, no output
    /// stream and openPhysicalStreamOnly false.
    /// </summary>
    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
    {
      return ( (IFileOperationSourceHint) this ).DoOpenWrite( session, overwrite, null, share, fileOptions, false, null );
    }

    /// <summary>
    /// Overwrites an existing entry using the archive's default compression and encryption
    /// settings. The entry must exist, overwrite must be true, the entry must not be read-only, and
    /// share must be FileShare.None.
    /// </summary>
    Stream IFileOperationSourceHint.DoOpenWrite( FileSystemEventsSession session, bool overwrite, AbstractFile sourceFileHint,
      FileShare share, FileOptions fileOptions, bool openPhysicalStreamOnly, Stream outputStream )
    {
      if( !base.Exists )
        throw new ItemDoesNotExistException( this );
      if( !overwrite )
        throw new FileSystemNotSupportedException( this );
      if( ( Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );
      if( share != FileShare.None )
        throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

      return DoOpenWrite( session, overwrite, share, sourceFileHint, openPhysicalStreamOnly, outputStream, m_zipHandler.DefaultCompressionMethod,
        m_zipHandler.DefaultCompressionLevel, m_zipHandler.DefaultEncryptionPassword, m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength );
    }

    /// <summary>
    /// Fills in no source hint, no output stream and openPhysicalStreamOnly false before
    /// delegating.
    /// </summary>
    protected Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share,
      CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      return DoOpenWrite( session, overwrite, share, null, false, null, compressionMethod, compressionLevel, encryptionPassword );
    }

    /// <summary>
    /// Encryption here is fixed to EncryptionMethod.Compatible with strength 0. The false third
    /// argument to OpenWrite differs from the true passed by DoCreateWrite.
    /// </summary>
    virtual protected Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, AbstractFile sourceFileHint, bool openPhysicalStreamOnly,
      Stream outputStream, CompressionMethod compressionMethod, CompressionLevel compressionLevel, string encryptionPassword )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        return itemHandler.OpenWrite( session, share, false, sourceFileHint, openPhysicalStreamOnly, outputStream, compressionMethod, compressionLevel,
          encryptionPassword, EncryptionMethod.Compatible, 0, m_zipHandler.DefaultTextEncoding,
          m_zipHandler.DefaultDefaultUnicodeUsagePolicy, m_zipHandler.UseUnsafeCompressionMethodVersions );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Same as the overload above except that the caller's encryption method and strength are
    /// passed through.
    /// </summary>
    virtual protected Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, AbstractFile sourceFileHint,
      bool openPhysicalStreamOnly, Stream outputStream, CompressionMethod compressionMethod, CompressionLevel compressionLevel,
      string encryptionPassword, EncryptionMethod encryptionMethod, int encryptionStrength )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        return itemHandler.OpenWrite( session, share, false, sourceFileHint, openPhysicalStreamOnly, outputStream,
          compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength,
          m_zipHandler.DefaultTextEncoding, m_zipHandler.DefaultDefaultUnicodeUsagePolicy,
          m_zipHandler.UseUnsafeCompressionMethodVersions );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Generic create path; routes through the interface method with no source hint and no output
    /// stream.
    /// </summary>
    protected override Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      return ( (IFileOperationSourceHint) this ).DoCreateWrite( session, null, share, fileOptions, false, null );
    }

    /// <summary>
    /// Opens a write stream with the third OpenWrite argument set to true and all settings taken
    /// from the archive defaults; unlike the overwrite path, no existence, read-only or share check
    /// is made here.
    /// </summary>
    Stream IFileOperationSourceHint.DoCreateWrite( FileSystemEventsSession session, AbstractFile sourceFileHint,
      FileShare share, FileOptions fileOptions, bool openPhysicalStreamOnly, Stream outputStream )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        return itemHandler.OpenWrite( session, share, true, sourceFileHint, openPhysicalStreamOnly,
          outputStream, m_zipHandler.DefaultCompressionMethod, m_zipHandler.DefaultCompressionLevel,
          m_zipHandler.DefaultEncryptionPassword, m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength,
          m_zipHandler.DefaultTextEncoding, m_zipHandler.DefaultDefaultUnicodeUsagePolicy,
          m_zipHandler.UseUnsafeCompressionMethodVersions );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Creates an empty entry; the parent folder must already exist, since a missing parent at this
    /// point is treated as an internal error rather than a user error.
    /// </summary>
    protected override void DoCreate( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( itemToken.ItemHandler.Exists )
            throw new ItemAlreadyExistsException( this );
          if( !base.ParentFolder.Exists )
            throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

          itemToken.ItemHandler.Create();
        }
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
    }

    /// <summary>
    /// Deletes the entry and throws if it is already absent.
    /// </summary>
    protected override void DoDelete( FileSystemEventsSession session )
    {
      try
      {
        using( ZipItemHandlerToken itemToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( !itemToken.ItemHandler.Exists )
            throw new ItemDoesNotExistException( this );

          itemToken.ItemHandler.Delete();
        }
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
    }

    /// <summary>
    /// Refreshes the whole archive through the shared handler, not just this entry.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      try
      {
        m_zipHandler.Refresh( session );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
    }

    /// <summary>
    /// Empty override: no date value is rejected for zipped files.
    /// </summary>
    protected override void EnsureDateIsValid( DateTime value )
    {

    }

    /// <summary>
    /// Two ZippedFile objects match only when they share the same handler instance and have equal
    /// full names; string == is ordinal, so names differing only in case do not match.
    /// </summary>
    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      ZippedFile zippedFile = target as ZippedFile;
      if( ( zippedFile != null ) &&
        ( m_zipHandler == zippedFile.m_zipHandler ) &&
        ( m_fullName == zippedFile.m_fullName ) )
        return true;

      return false;
    }

    /// <summary>
    /// Always false, so no path is treated as rooted by the base class for this item type.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    /// <summary>
    /// Copies whether the source has last-access and creation times. The source's last write time
    /// is written into the entry, with TouchFile cleared, only when a default encryption password
    /// is set and the default method is Compatible.
    /// </summary>
    protected override void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        itemHandler.HasLastAccessDateTime = sourceItem.HasLastAccessDateTime;

        itemHandler.HasCreationDateTime = sourceItem.HasCreationDateTime;

        if( ( m_zipHandler.DefaultEncryptionPassword.Length > 0 ) && ( m_zipHandler.DefaultEncryptionMethod == EncryptionMethod.Compatible ) )
        {
          if( sourceItem.HasLastWriteDateTime )
          {
            DateTime sourceLastWriteDateTime = sourceItem.LastWriteDateTime;

            itemHandler.SetLastModifiedDateTimeCore( sourceLastWriteDateTime );
            itemHandler.TouchFile = false;
          }
        }
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Reads times and attributes from the item handler. The entry comment is handed out as
    /// extraMetadata only when the target is also a zipped file or folder; otherwise extraMetadata
    /// is left unchanged.
    /// </summary>
    protected override void DoGetMetadata( FileSystemEventsSession session, FileSystemItem targetItem, ref DateTime? creationDateTime, ref DateTime? lastWriteDateTime,
      ref DateTime? lastAccessDateTime, ref FileAttributes? attributes, ref object extraMetadata )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        string comment = null;
        itemHandler.GetMetadata( ref creationDateTime, ref lastWriteDateTime, ref lastAccessDateTime, ref attributes, ref comment );

        if( ( targetItem is ZippedFile ) || ( targetItem is ZippedFolder ) )
          extraMetadata = comment;
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Accepts a comment only from a zipped source; if extraMetadata is not a string, the as cast
    /// yields null and no comment is passed.
    /// </summary>
    protected override void DoSetMetadata( FileSystemEventsSession session, FileSystemItem sourceItem, DateTime? creationDateTime, DateTime? lastWriteDateTime,
      DateTime? lastAccessDateTime, FileAttributes? attributes, object extraMetadata )
    {
      ZipItemHandler itemHandler = ( ZipItemHandler )m_zipHandler.GetItem( m_fullName, false );
      m_zipHandler.AddReference();
      try
      {
        string comment = null;
        if( ( sourceItem is ZippedFile ) || ( sourceItem is ZippedFolder ) )
        {
          if( extraMetadata != null )
          {
            comment = extraMetadata as string;
          }
        }

        itemHandler.SetMetadata( creationDateTime, lastWriteDateTime, lastAccessDateTime, attributes, comment );
      }
      catch( Exception exception )
      {
        exception = PrepareException( exception );
        if( exception != null )
          throw exception;

        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Passes the archive's multi-thread manager to the copy session only when the default
    /// compression method is Deflated or Deflated64; for other methods the session gets none.
    /// </summary>
    protected override void OnSessionCreatedDestination( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
      ZipMultiThreadManager multiThreadManager = m_zipHandler.MultiThreadManager;
      if( multiThreadManager != null )
      {
        if( ( m_zipHandler.DefaultCompressionMethod == CompressionMethod.Deflated ) ||
          ( m_zipHandler.DefaultCompressionMethod == CompressionMethod.Deflated64 ) )
          session.MultiThreadManager = multiThreadManager;
      }
    }

    /// <summary>
    /// Uses the handler's LastZipFile as the archive context; it needs m_zipHandler to be set,
    /// unlike the overload below.
    /// </summary>
    private Exception PrepareException( Exception exception )
    {
      return ZipHandler.PrepareException( exception, this, m_zipHandler.LastZipFile );
    }

    /// <summary>
    /// Takes the archive explicitly, so it can be used in the constructor before m_zipHandler is
    /// available.
    /// </summary>
    private Exception PrepareException( Exception exception, AbstractFile zipFile )
    {
      return ZipHandler.PrepareException( exception, this, zipFile );
    }
  }
}
