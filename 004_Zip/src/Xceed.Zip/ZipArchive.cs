/*
 * Exposes a zip file as its root folder. Every zip-wide setting passes straight through to the
 * ZipHandler the base class holds, so reading or writing a property here reads or changes that
 * handler's state. BeginUpdate and EndUpdate start and end a batch on the handler, each in a new
 * event session built from the given events and user data. A handler exception goes through
 * ZipHandler.PrepareException, which gives the exception to throw or null, in which case the
 * original is rethrown.
 */
using System;
using Xceed.Compression;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  // The root folder of a zip file. Its properties are the zip file's own settings, kept by its ZipHandler.
  public class ZipArchive : ZippedFolder, IBatchUpdateable
  {
    public ZipArchive( AbstractFile zipFile )
      : this( FileSystemEvents.Empty, null, zipFile )
    {
    }

    /// <summary>
    /// The root folder's path is the directory separator string alone.
    /// </summary>
    public ZipArchive( FileSystemEvents events, object userData, AbstractFile zipFile )
      : base( events, userData, zipFile, Xceed.Utils.Paths.Path.DirectorySeparatorString )
    {
    }

    /// <summary>
    /// Builds the root over an existing ZipHandler rather than over a file.
    /// </summary>
    internal ZipArchive( ZipHandler handler )
      : base( handler, Xceed.Utils.Paths.Path.DirectorySeparatorString )
    {
    }

    public CompressionMethod DefaultCompressionMethod
    {
      get { return m_zipHandler.DefaultCompressionMethod; }
      set { m_zipHandler.DefaultCompressionMethod = value; }
    }

    public string DefaultEncryptionPassword
    {
      get { return m_zipHandler.DefaultEncryptionPassword; }
      set { m_zipHandler.DefaultEncryptionPassword = value; }
    }

    public string DefaultDecryptionPassword
    {
      get { return m_zipHandler.DefaultDecryptionPassword; }
      set { m_zipHandler.DefaultDecryptionPassword = value; }
    }

    public EncryptionMethod DefaultEncryptionMethod
    {
      get { return m_zipHandler.DefaultEncryptionMethod; }
      set { m_zipHandler.DefaultEncryptionMethod = value; }
    }

    public int DefaultEncryptionStrength
    {
      get { return m_zipHandler.DefaultEncryptionStrength; }
      set { m_zipHandler.DefaultEncryptionStrength = value; }
    }

    public TextEncoding DefaultTextEncoding
    {
      get { return m_zipHandler.DefaultTextEncoding; }
      set { m_zipHandler.DefaultTextEncoding = value; }
    }

    public UnicodeUsagePolicy DefaultUnicodeUsagePolicy
    {
      get { return m_zipHandler.DefaultDefaultUnicodeUsagePolicy; }
      set { m_zipHandler.DefaultDefaultUnicodeUsagePolicy = value; }
    }

    public ZipMultiThreadManager MultiThreadManager
    {
      get { return m_zipHandler.MultiThreadManager; }
      set { m_zipHandler.MultiThreadManager = value; }
    }

    public long SplitSize
    {
      // Both casts are checked: a handler size above long.MaxValue makes the getter throw
      // OverflowException, and a negative value makes the setter throw it before the handler is
      // touched.
      get { return checked( ( long )m_zipHandler.SplitSize ); }
      set { m_zipHandler.SplitSize = checked( ( ulong )value ); }
    }

    public SplitNameFormat SplitNameFormat
    {
      get { return m_zipHandler.SplitNameFormat; }
      set { m_zipHandler.SplitNameFormat = value; }
    }

    public bool AllowSpanning
    {
      get { return m_zipHandler.AllowSpanning; }
      set { m_zipHandler.AllowSpanning = value; }
    }

    public Xceed.Zip.Sfx.SfxPrefix SfxPrefix
    {
      get { return m_zipHandler.SfxPrefix; }
      set { m_zipHandler.SfxPrefix = value; }
    }

    public AbstractFolder TempFolder
    {
      get { return m_zipHandler.TempFolder; }
      set { m_zipHandler.TempFolder = value; }
    }

    #region IBatchUpdateable

    // Between BeginUpdate and EndUpdate, the changes are kept and the zip file is written once, by EndUpdate.
    public void BeginUpdate()
    {
      this.BeginUpdate( FileSystemEvents.Empty, null );
    }

    public void BeginUpdate( FileSystemEvents events, object userData )
    {
      // The parameterless overloads pass FileSystemEvents.Empty; null is rejected before
      // CreateSession is called on it.
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        m_zipHandler.BeginUpdate( events.CreateSession( this, userData ) );
      }
      catch( Exception ex )
      {
        // PrepareException gets the archive and the handler's LastZipFile; a non-null result
        // replaces the caught exception.
        ex = ZipHandler.PrepareException( ex, this, m_zipHandler.LastZipFile );
        if( ex != null )
          throw ex;
        // A bare throw rethrows the exception first caught, with its original stack trace, even
        // though ex was reassigned above.
        throw;
      }
    }

    public void EndUpdate()
    {
      this.EndUpdate( FileSystemEvents.Empty, null );
    }

    public void EndUpdate( FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        m_zipHandler.EndUpdate( events.CreateSession( this, userData ) );
      }
      catch( Exception ex )
      {
        ex = ZipHandler.PrepareException( ex, this, m_zipHandler.LastZipFile );
        if( ex != null )
          throw ex;
        throw;
      }
    }

    #endregion IBatchUpdateable
  }
}
