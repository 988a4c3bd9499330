/*
 * Exposes one folder inside a zip archive through the AbstractFolder model, storing only a shared
 * ZipHandler and a full name that starts and ends with the directory separator, where a name of
 * length one marks the archive root. Most members either open a disposable item token with
 * GetItemToken, or fetch the item with GetItem and hold the handler with AddReference until a
 * finally block calls ReleaseReference. Failures are routed through PrepareException, which may
 * return a replacement to throw; a null result rethrows the original with its stack intact.
 * Navigation builds fresh ZippedFolder, ZippedFile or ZipArchive objects on the same handler
 * instead of caching them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Factories;
using Xceed.Utils.Paths;
using Xceed.Utils.Strings;
using Path = Xceed.Utils.Paths.Path;

namespace Xceed.Zip
{
  public class ZippedFolder : AbstractFolder
  {
    /// <summary>
    /// Convenience form that passes FileSystemEvents.Empty and no user data, so path errors get no
    /// custom retry handling beyond what that events object supplies.
    /// </summary>
    public ZippedFolder( AbstractFile zipFile, string folderName )
      : this( FileSystemEvents.Empty, null, zipFile, folderName )
    {
    }

    /// <summary>
    /// Resolves the handler for zipFile, then normalizes folderName in a loop that lets the
    /// session's OnPathException ask for a retry with a corrected name; only after the loop
    /// succeeds are m_fullName and m_isRoot assigned.
    /// </summary>
    public ZippedFolder( FileSystemEvents events, object userData, AbstractFile zipFile, string folderName )
    {
      // Runs before the argument checks, so it applies even to calls that would fail on a null
      // argument.
      Licenser.VerifyLicense();

      if( events == null )
        throw new ArgumentNullException( "events" );
      if( zipFile == null )
        throw new ArgumentNullException( "zipFile" );
      if( folderName == null )
        throw new ArgumentNullException( "folderName" );

      // The session exists here only to serve the OnPathException callback inside the
      // normalization loop below.
      var session = events.CreateSession( this, userData );

      try
      {
        // m_zipHandler is not usable yet if this throws, so the overload of PrepareException that
        // takes zipFile explicitly is used instead of the one reading m_zipHandler.LastZipFile.
        m_zipHandler = ZipHandler.GetZipHandler( session, zipFile );
      }
      catch( Exception ex )
      {
        // A non-null result is a replacement exception; null means the original is rethrown
        // unchanged by the bare throw below.
        ex = this.PrepareException( ex, zipFile );
        if( ex != null )
          throw ex;
        throw;
      }

      // Increment reference counter to keep the stream open until the result of this method can be transferred to
      // the constructed object.
      m_zipHandler.AddReference();
      // The try/finally pairs the AddReference above with ReleaseReference, so the reference is
      // dropped whether normalization succeeds, retries or throws.
      try
      {
        // fileName holds the unnormalized input; OnPathException may change it through ref, and
        // each pass restarts from it so a retry never works on a half-normalized name.
        string fileName = folderName;

        while( true )
        {
          bool retry = false;

          folderName = fileName;

          try
          {
            // TrimEnd removes trailing whitespace, so a name made only of spaces ends up empty and
            // is rejected.
            folderName = folderName.TrimEnd();
            if( folderName.Length == 0 )
              throw new ArgumentException( Xceed.Zip.Strings.emptyFolderName, "folderName" );
            // Invalid characters are checked only when no existing item has this name, so an entry
            // already stored in the archive with such characters can still be opened.
            if( m_zipHandler.FindItem( folderName ) == null )
            {
              int invalidCharIndex = folderName.IndexOfAny( InvalidChars );
              if( invalidCharIndex != -1 )
              {
                Exception innerException
                  = new InvalidCharacterInPathException( folderName, invalidCharIndex, InvalidChars, this );
                // The InvalidCharacterInPathException, carrying the offending index, becomes the
                // inner exception of the thrown ArgumentException.
                ThrowException.ThrowArgumentException( Xceed.Zip.Strings.invalidCharsInFolderName, "folderName",
                                                       innerException );
              }
            }

            // Example, writing S for Path.DirectorySeparatorString: "docs" becomes S + "docs" + S;
            // a name that is just S stays S, length one, which marks the root.
            folderName = folderName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

            if( !folderName.StartsWith( Path.DirectorySeparatorString ) )
            {
              folderName = Path.DirectorySeparatorString + folderName;
            }

            if( !folderName.EndsWith( Path.DirectorySeparatorString ) )
            {
              folderName += Path.DirectorySeparatorString;
            }
          }
          catch( Exception ex )
          {
            // Retry sends control back to the top of the loop with the possibly updated fileName;
            // any other action rethrows the original exception.
            retry = ( session.OnPathException( ex, this.GetType(), ref fileName )
                      == ItemExceptionAction.Retry );

            if( !retry )
              throw;
          }

          // Reached either after successful normalization or after a retry was granted.
          if( !retry )
            break;
        }
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }

      // Assigned only here, after the loop, so a constructor that throws never leaves a partially
      // normalized name behind.
      m_fullName = folderName;
      m_isRoot = ( folderName.Length == 1 );
    }

    #region Comment

    /// <summary>
    /// The root folder maps to the archive-wide ZipComment; any other folder maps to its own
    /// entry's FileComment.
    /// </summary>
    public virtual string Comment
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          if( m_isRoot )
          {
            return m_zipHandler.ZipComment;
          }

          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return zipItemHandlerToken.ItemHandler.FileComment;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
      set
      {
        // Implements normal exception semantics.
        try
        {
          if( m_isRoot )
          {
            m_zipHandler.ZipComment = value;
          }
          else
          {
            using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
            {
              zipItemHandlerToken.ItemHandler.FileComment = value;
            }
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region DiskNumber

    /// <summary>
    /// Reports a one-based disk number, with 0 meaning the stored value was uint.MaxValue. Example:
    /// stored disk 0 gives 1, stored disk 2 gives 3.
    /// </summary>
    public virtual int DiskNumber
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          uint diskNumber;

          // The root has no entry of its own, so it reports the handler's LastDiskNumber with the
          // same mapping as other folders.
          if( m_isRoot )
          {
            // The zip file remembers the last logical disk number, because that's where it will
            // save when saving. If created from an existing zip, then the zip will up with the same
            // last disk.
            uint lastDiskNumber = m_zipHandler.LastDiskNumber;
            if( lastDiskNumber == uint.MaxValue )
              return 0;

            return (int)lastDiskNumber + 1;
          }

          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            diskNumber = zipItemHandlerToken.ItemHandler.DiskNumber;
          }

          if( diskNumber == uint.MaxValue )
            return 0;

          return (int)diskNumber + 1;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region ExtraHeaders

    /// <summary>
    /// Unlike most members here, neither accessor routes its failures through PrepareException.
    /// </summary>
    public ExtraHeaders ExtraHeaders
    {
      get
      {
        // Starts at None and ORs in one flag per recognized header signature; other signatures are
        // ignored. Example: headers 0x5455 and 0x554E yield ExtendedTimeStamp | Unicode.
        ExtraHeaders extraHeaders = Zip.ExtraHeaders.None;

        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          foreach( Xceed.Zip.ExtraHeader header in zipItemHandlerToken.ItemHandler.ExtraHeaders )
          {
            switch( header.Signature )
            {
              case 0x000A:
                extraHeaders |= Zip.ExtraHeaders.FileTimes;
                break;
              case 0x5455:
                extraHeaders |= Zip.ExtraHeaders.ExtendedTimeStamp;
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
        // Masking value with the three known flags and comparing the result with value rejects any
        // other bit; e.g. Unicode plus one unknown bit masks down to Unicode alone, which differs
        // from value, so the argument is refused.
        if( ( value & ( ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ) ) != value )
          throw new ArgumentException( Xceed.Zip.Strings.unknownExtraHeaderFlag, "DefaultExtraHeaders" );

        // For each of the three headers: add it if requested and missing, remove it if present and
        // not requested; ExtraHeadersChanged is called only when the list actually changes.
        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          try
          {
            var item = zipItemHandlerToken.ItemHandler;

            var header = item.ExtraHeaders.Find( 0x554E );
            if( ( value & ExtraHeaders.Unicode ) == ExtraHeaders.Unicode )
            {
              // Add header if needed.
              if( header == null )
              {
                item.ExtraHeaders.Add( new UnicodeExtraHeader() );

                // Force a full save, as there is now some extra data.
                item.ExtraHeadersChanged();
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );

                // Force a full save, as there is now some less extra data.
                item.ExtraHeadersChanged();
              }
            }

            header = item.ExtraHeaders.Find( 0x000A );
            if( ( value & ExtraHeaders.FileTimes ) == ExtraHeaders.FileTimes )
            {
              // Add header if needed.
              if( header == null )
              {
                item.ExtraHeaders.Add( new FileTimesExtraHeader() );

                // Force a full save, as there is now some extra data.
                item.ExtraHeadersChanged();
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );

                // Force a full save, as there is now some less extra data.
                item.ExtraHeadersChanged();
              }
            }

            header = item.ExtraHeaders.Find( 0x5455 );
            if( ( value & ExtraHeaders.ExtendedTimeStamp ) == ExtraHeaders.ExtendedTimeStamp )
            {
              // Add header if needed.
              if( header == null )
              {
                item.ExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );

                // Force a full save, as there is now some extra data.
                item.ExtraHeadersChanged();
              }
            }
            else
            {
              if( header != null )
              {
                item.ExtraHeaders.Remove( header );

                // Force a full save, as there is now some less extra data.
                item.ExtraHeadersChanged();
              }
            }
          }
          finally
          {
            // Runs in finally, so the handler is flagged for update even when no header changed or
            // when an add or remove throws.
            m_zipHandler.RequiresUpdate();
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// The archive file the handler last worked with, not a file inside the archive.
    /// </summary>
    public override AbstractFile HostFile
    {
      get
      {
        return m_zipHandler.LastZipFile;
      }
    }

    #region TextEncoding

    /// <summary>
    /// A set LanguageEncoding flag on the entry reports Unicode; a cleared flag reports Default.
    /// </summary>
    public virtual TextEncoding TextEncoding
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return ( zipItemHandlerToken.ItemHandler.LanguageEncoding )
                     ? TextEncoding.Unicode
                     : TextEncoding.Default;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region UnicodeUsagePolicy

    /// <summary>
    /// A set UnicodeOnNonASCIIOnly flag on the entry reports NonASCIIOnly; otherwise Always.
    /// </summary>
    public virtual UnicodeUsagePolicy UnicodeUsagePolicy
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return ( zipItemHandlerToken.ItemHandler.UnicodeOnNonASCIIOnly )
                     ? UnicodeUsagePolicy.NonASCIIOnly
                     : UnicodeUsagePolicy.Always;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region Persistent

    /// <summary>
    /// Mirrors the entry's FolderPersistent flag: true maps to Persistent, false to Transient, and
    /// the setter stores only whether value equals Persistent.
    /// </summary>
    public virtual FolderPersistence Persistent
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return ( zipItemHandlerToken.ItemHandler.FolderPersistent )
                     ? FolderPersistence.Persistent
                     : FolderPersistence.Transient;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
      set
      {
        // Implements normal exception semantics.
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            zipItemHandlerToken.ItemHandler.FolderPersistent = ( value == FolderPersistence.Persistent );
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region RelativeOffset

    /// <summary>
    /// Gets the offset of this <see cref="ZippedFolder"/> in the archive.
    /// </summary>

    public long RelativeOffset
    {
      // Read from the item's Location through a token, so the value reflects the handler's current
      // view of the entry.
      get
      {
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return zipItemHandlerToken.ItemHandler.Item.Location.Offset;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region HeaderSize

    /// <summary>
    /// Gets the size of the header for this <see cref="ZippedFolder"/>.
    /// </summary>

    public long HeaderSize
    {
      // Read from the same Location as RelativeOffset.
      get
      {
        try
        {
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            return zipItemHandlerToken.ItemHandler.Item.Location.HeaderSize;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    #endregion

    #region Internals

    /// <summary>
    /// Shared with every item this folder creates; equality in IsSameAs compares this reference.
    /// </summary>
    internal ZipHandler m_zipHandler;
    /// <summary>
    /// Normalized full path inside the archive, starting and ending with the directory separator;
    /// length one means root.
    /// </summary>
    internal string m_fullName = string.Empty;

    /// <summary>
    /// Takes fullName as given, with no trimming, separator normalization or character checks, so
    /// callers build it in the normalized form, as DoGetFolder does.
    /// </summary>
    internal ZippedFolder( ZipHandler handler, string fullName )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      // Obtained through GetZipHandler, like the public constructor; the finalizer pairs it with
      // RemoveZipHandler.
      m_zipHandler = ZipHandler.GetZipHandler( handler );
      m_fullName = fullName;
      m_isRoot = ( fullName.Length == 1 );
    }

    #endregion

    #region Destructor

    /// <summary>
    /// The null check matters because a finalizer also runs on objects whose constructor threw
    /// before m_zipHandler was assigned.
    /// </summary>
    ~ZippedFolder()
    {
      if( m_zipHandler != null )
      {
        ZipHandler.RemoveZipHandler( m_zipHandler );
      }
    }

    #endregion Destructor

    #region AbstractFolder Implementation

    protected override string DoName
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          // Trailing separators are trimmed first so the last path segment is taken; example: S +
          // "a" + S + "sub" + S yields "sub".
          return ( m_fullName.TrimEnd( Path.DirectorySeparatorChar ).GetFileNameSimple().ReplaceNull() );
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
      set
      {
        // Implements normal exception semantics.
        try
        {
          // Open a token to ensure so the file member will exist. Commit should fail if this file doesn't exist.
          using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
          {
            // value is concatenated directly onto ParentFullName with no separator inserted
            // between them; only a trailing separator is appended to keep the normalized form.
            string newFullName = zipItemHandlerToken.ItemHandler.ParentFullName + value
                                 + Path.DirectorySeparatorString;
            zipItemHandlerToken.ItemHandler.RenameTo( newFullName );

            // Remember new name.
            m_fullName = newFullName;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    protected override string DoFullName
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          // Already normalized by the constructors or by a rename, so nothing is computed here.
          return m_fullName;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    protected override FileAttributes DoAttributes
    {
      get
      {
        // GetItem runs before AddReference and outside the try, so a failure there takes no
        // reference and bypasses PrepareException; the reference is held only while the attribute
        // is read.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          return zipItemHandler.FileAttributes;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        // Same ordering as the getter: fetch the item, take a reference, then release it in
        // finally after the write.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          zipItemHandler.FileAttributes = value;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// The root has no creation time of its own; every other folder reports one.
    /// </summary>
    protected override bool DoHasCreationDateTime
    {
      get
      {
        if( DoIsRoot )
          return false;

        return true;
      }
    }

    protected override DateTime DoCreationDateTime
    {
      get
      {
        // Read from the entry handler while the handler reference is held.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          return zipItemHandler.CreationDateTime;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        // Unlike the last-write setter, any value, DateTime.MinValue included, is passed through.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          zipItemHandler.CreationDateTime = value;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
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
        // Same GetItem, AddReference and ReleaseReference pattern as the other date accessors.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          return zipItemHandler.LastModifiedDateTime;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          // DateTime.MinValue is ignored, leaving the stored last-write time unchanged rather than
          // overwriting it.
          if( value != DateTime.MinValue )
          {
            zipItemHandler.LastModifiedDateTime = value;
          }
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// Same rule as creation time: no last-access time for the root.
    /// </summary>
    protected override bool DoHasLastAccessDateTime
    {
      get
      {
        if( DoIsRoot )
          return false;

        return true;
      }
    }

    protected override DateTime DoLastAccessDateTime
    {
      get
      {
        // Same GetItem, AddReference and ReleaseReference pattern as the other date accessors.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          return zipItemHandler.LastAccessDateTime;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
      set
      {
        // Any value is stored, with no DateTime.MinValue filter.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          zipItemHandler.LastAccessDateTime = value;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// The root has no parent; a parent whose name is just the separator is returned as a
    /// ZipArchive, any deeper one as a ZippedFolder. Example: S + "a" + S + "b" + S gives a
    /// ZippedFolder for S + "a" + S, while S + "a" + S gives a ZipArchive.
    /// </summary>
    protected override AbstractFolder DoParentFolder
    {
      get
      { // Implements normal exception semantics.
        try
        {
          if( base.IsRoot )
          {
            return null;
          }

          string parentFullName = Xceed.Utils.Storage.StorageItemHandler.GetParentFullName( m_fullName );

          if( parentFullName.Length == 1 )
          {
            // The root folder is a ZipArchive object.
            return new ZipArchive( m_zipHandler );
          }

          return new ZippedFolder( m_zipHandler, parentFullName );
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    protected override AbstractFolder DoRootFolder
    {
      get
      {
        // Implements normal exception semantics.
        try
        {
          // A new ZipArchive is built on each call; nothing is cached.
          return new ZipArchive( m_zipHandler );
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
      }
    }

    protected override bool DoExists
    {
      get
      {
        // Existence comes from the entry handler, so this object can be constructed for a folder
        // that does not exist yet.
        ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

        m_zipHandler.AddReference();

        // Implements normal exception semantics.
        try
        {
          return zipItemHandler.Exists;
        }
        catch( Exception ex )
        {
          ex = this.PrepareException( ex );
          if( ex != null )
            throw ex;
          throw;
        }
        finally
        {
          m_zipHandler.ReleaseReference();
        }
      }
    }

    /// <summary>
    /// Collects the child entry handlers into a list, then wraps each in a ZippedFolder or
    /// ZippedFile on the same handler according to IsFolder, keeping the order the handler
    /// returned.
    /// </summary>
    protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
    {
      // Implements normal exception semantics.
      try
      {
        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          var zipItemHandlers = new List<Xceed.Utils.Storage.StorageItemHandler>();
          zipItemHandlerToken.ItemHandler.GetChildItems( zipItemHandlers, true );

          var resultList = new List<FileSystemItem>( zipItemHandlers.Count );
          foreach( ZipItemHandler zipItemHandler in zipItemHandlers )
          {
            if( zipItemHandler.IsFolder )
              resultList.Add( new ZippedFolder( m_zipHandler, zipItemHandler.FullName ) );
            else
              resultList.Add( new ZippedFile( m_zipHandler, zipItemHandler.FullName ) );
          }

          return resultList.ToArray();
        }
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
    {
      // Implements normal exception semantics.
      try
      {
        // m_fullName already ends with the separator, so "f.txt" under S + "a" + S becomes S + "a"
        // + S + "f.txt"; no existence check is made.
        return new ZippedFile( m_zipHandler, m_fullName + fileName );
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
    {
      // Implements normal exception semantics.
      try
      {
        string path;

        // An empty name yields a new object for this same folder; otherwise the separator is
        // appended to keep the normalized form, e.g. "b" under S + "a" + S becomes S + "a" + S +
        // "b" + S.
        if( folderName.Length == 0 )
        {
          path = m_fullName;
        }
        else
        {
          path = m_fullName + folderName + Path.DirectorySeparatorString;
        }

        return new ZippedFolder( m_zipHandler, path );
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    protected override void DoCreate( FileSystemEventsSession session )
    {
      // Implements normal exception semantics.
      try
      {
        // Checks run in order: the folder must not exist, then its parent must exist, and only
        // then is the entry created.
        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( zipItemHandlerToken.ItemHandler.Exists )
            throw new ItemAlreadyExistsException( this );

          // ParentFolder builds a fresh parent object through DoParentFolder, so this check reads
          // the parent's live existence.
          if( this.ParentFolder.Exists == false )
            throw new FileSystemInternalException( Xceed.Zip.Strings.internalCreatingItemInNonExistentFolder, this );

          zipItemHandlerToken.ItemHandler.Create();
        }
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    /// <summary>
    /// Folders created through this object are marked persistent right after creation, so
    /// Persistent then reports FolderPersistence.Persistent.
    /// </summary>
    protected override void OnCreated( FileSystemEventsSession session )
    {
      // Implements normal exception semantics.
      try
      {
        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          zipItemHandlerToken.ItemHandler.FolderPersistent = true;
        }
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    protected override void DoDelete( FileSystemEventsSession session )
    {
      // Implements normal exception semantics.
      try
      {
        // Deleting a missing folder throws ItemDoesNotExistException before Delete is called.
        using( var zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
        {
          if( zipItemHandlerToken.ItemHandler.Exists == false )
            throw new ItemDoesNotExistException( this );

          zipItemHandlerToken.ItemHandler.Delete();
        }
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    /// <summary>
    /// Refreshes the whole shared handler, which affects every item built on it, not only this
    /// folder.
    /// </summary>
    protected override void DoRefresh( FileSystemEventsSession session )
    {
      // Implements normal exception semantics.
      try
      {
        m_zipHandler.Refresh( session );
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    /// <summary>
    /// Unlike other members, failures are left to the base implementation, so they skip this
    /// class's PrepareException.
    /// </summary>
    protected override FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      // Since we're working on a list, another thread could interrupt.
      // Therefore, we need to increment the ref count so the ZipHandler doesn't
      // close the stream automatically while we're using it.
      m_zipHandler.AddRefStream( session );

      // Exception-handling devolved to base implementation

      try
      {
        return base.ListCopyTo( session, replaceExistingFiles );
      }
      finally
      {
        // Decrement reference indicating that we're done with this (shared) stream handle.
        m_zipHandler.ReleaseStream( session, null );
      }
    }

    /// <summary>
    /// The empty override places no restriction on dates.
    /// </summary>
    protected override void EnsureDateIsValid( DateTime value )
    {
      // No other restriction for Zip files.
    }

    /// <summary>
    /// Two folders match only if they share the same handler instance and have identical full
    /// names; the string comparison is ordinal and case-sensitive, and non-ZippedFolder targets
    /// never match.
    /// </summary>
    public override bool IsSameAs( FileSystemItem target )
    {
      if( target == null )
        return false;

      ZippedFolder zippedFolder = target as ZippedFolder;
      if( zippedFolder == null )
        return false;

      return ( m_zipHandler == zippedFolder.m_zipHandler && m_fullName == zippedFolder.m_fullName );
    }

    /// <summary>
    /// Always false, so any path passed in is treated as relative to this folder.
    /// </summary>
    protected override bool IsPathRooted( string path )
    {
      return false;
    }

    protected override void DoGetMetadata(
      FileSystemEventsSession session,
      FileSystemItem targetItem,
      ref DateTime? creationDateTime,
      ref DateTime? lastWriteDateTime,
      ref DateTime? lastAccessDateTime,
      ref FileAttributes? attributes,
      ref object extraMetadata )
    {
      // Same GetItem, AddReference and ReleaseReference pattern as the property accessors.
      ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      // Implements normal exception semantics.
      try
      {
        string xceedExtraMetadata = null;

        zipItemHandler.GetMetadata( ref creationDateTime, ref lastWriteDateTime, ref lastAccessDateTime,
                                    ref attributes, ref xceedExtraMetadata );

        // The extra metadata string is handed out only when copying to another zipped file or
        // folder; for other targets the ref argument keeps its incoming value.
        if( ( targetItem is ZippedFile ) || ( targetItem is ZippedFolder ) )
        {
          extraMetadata = xceedExtraMetadata;
        }
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    protected override void DoSetMetadata(
      FileSystemEventsSession session,
      FileSystemItem sourceItem,
      DateTime? creationDateTime,
      DateTime? lastWriteDateTime,
      DateTime? lastAccessDateTime,
      FileAttributes? attributes,
      object extraMetadata )
    {
      ZipItemHandler zipItemHandler = (ZipItemHandler)m_zipHandler.GetItem( m_fullName, false );

      m_zipHandler.AddReference();

      // Implements normal exception semantics.
      try
      {
        string xceedExtraMetadata = null;
        // Extra metadata is accepted only from zipped sources and only when it is a string;
        // anything else leaves null for SetMetadata.
        if( ( sourceItem is ZippedFile ) || ( sourceItem is ZippedFolder ) )
        {
          if( extraMetadata != null )
          {
            xceedExtraMetadata = extraMetadata as string;
          }
        }

        zipItemHandler.SetMetadata( creationDateTime, lastWriteDateTime, lastAccessDateTime, attributes,
                                    xceedExtraMetadata );
      }
      catch( Exception ex )
      {
        ex = this.PrepareException( ex );
        if( ex != null )
          throw ex;
        throw;
      }
      finally
      {
        m_zipHandler.ReleaseReference();
      }
    }

    /// <summary>
    /// Shares the handler's MultiThreadManager with the session only when one exists and the
    /// default compression method is Deflated or Deflated64; otherwise the session is left as it
    /// was.
    /// </summary>
    protected override void OnSessionCreatedDestination( FileSystemEventsSession session,
                                                         FileSystemItem sourceItem )
    {
      var zipMultiThreadManager = m_zipHandler.MultiThreadManager;

      if( zipMultiThreadManager != null )
      {
        switch( m_zipHandler.DefaultCompressionMethod )
        {
          case CompressionMethod.Deflated:
          case CompressionMethod.Deflated64:
            session.MultiThreadManager = zipMultiThreadManager;
            break;
          // Other compression methods cannot be compressed with multiple threads.
          default: break;
        }
      }
    }

    #endregion AbstractFolder Implementation

    #region PrepareException

    /// <summary>
    /// Reports errors against the handler's last zip file; requires m_zipHandler to be set.
    /// </summary>
    private Exception PrepareException( Exception exception )
    {
      return ZipHandler.PrepareException( exception, this, m_zipHandler.LastZipFile );
    }

    /// <summary>
    /// Used by the public constructor, where the handler may not exist yet, so the zip file is
    /// supplied directly.
    /// </summary>
    private Exception PrepareException( Exception exception, AbstractFile zipFile )
    {
      return ZipHandler.PrepareException( exception, this, zipFile );
    }

    #endregion PrepareException
  }
}
