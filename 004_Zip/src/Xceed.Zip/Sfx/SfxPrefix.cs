/*
 * Keeps a self-extractor module as bytes in a MemoryFile and writes them to the front of an output
 * stream with WriteSfxPrefix. Module bytes arrive by copying a whole AbstractFile, by copying all
 * or part of a stream through CreatePrefixStorage, or by taking an existing MemoryFile as is; each
 * replacement raises Changed. CreateSfxPrefix reads a prefix once and returns an XceedSfxPrefix
 * when that type accepts it, otherwise a plain SfxPrefix over the same storage.
 */
namespace Xceed.Zip.Sfx
{
  using System.ComponentModel;
  using System.IO;
  using Xceed.Compression;
  using Xceed.FileSystem;
  using Xceed.Utils.Exceptions;
  using Xceed.Utils.Streams;

  public class SfxPrefix : INotifyChanges
  {
    //-----------
    // CONSTRUCTOR
    //-----------
    public SfxPrefix()
    {
      Xceed.Zip.Licenser.VerifyLicense( Xceed.Zip.FeatureID.Sfx );
      // Starts with an empty MemoryFile; SourceModuleSize returns 0 while that file does not
      // exist.
      m_sourceModule = new MemoryFile();
    }

    public SfxPrefix( AbstractFile sfxModule )
    {
      Xceed.Zip.Licenser.VerifyLicense( Xceed.Zip.FeatureID.Sfx );

      SetSourceModule( sfxModule );
    }

    /// <summary>
    /// Takes the given storage as is, without copying; the int argument is never read.
    /// </summary>
    internal SfxPrefix( MemoryFile storageFile, int dummy )
    {
      // used to make an internal constructor, which creates a SfxPrefix
      // from an already loaded stream.

      Xceed.Zip.Licenser.VerifyLicense( Xceed.Zip.FeatureID.Sfx );

      this.SetInternalSourceModule( storageFile );
    }

    //----------
    // PROPERTIES
    //----------
    public long SourceModuleSize
    {
      get
      {
        if ( !m_sourceModule.Exists )
          return 0;

        return m_sourceModule.Size;
      }
    }

    public void SetSourceModule( AbstractFile sfxModule )
    {
      if ( sfxModule == null )
        throw new System.ArgumentNullException( "sfxModule", "The SFX module cannot be null. To remove any ZIP file SFX, set the ZipArchive's SfxPrefix property to null." );

      // The source stream is disposed once its whole content (size -1) has been copied into
      // memory, so later changes to sfxModule do not reach this prefix.
      using ( Stream fileStream = sfxModule.OpenRead( System.IO.FileShare.Read ) )
      {
        // copy the passed AbstractFile to a memory file:
        this.SetInternalSourceModule( CreatePrefixStorage( fileStream, -1 ) );
      }
    }

    protected virtual void SetInternalSourceModule( MemoryFile storageFile )
    {
      if ( storageFile == null )
        throw new System.ArgumentNullException( "storageFile", "The storage file cannot be null." );

      m_sourceModule = storageFile;
      this.OnChanged();
    }

    /// <summary>
    /// Copies the whole module from its start into stream at the stream's current position; this
    /// method does not dispose stream.
    /// </summary>
    protected internal virtual void WriteSfxPrefix( Stream stream )
    {
      if ( stream == null )
        throw new System.ArgumentNullException( "stream", "You must provide the stream to write the prefix to." );

      if ( !stream.CanWrite )
        throw new System.ArgumentException( "The stream must be writable.", "stream" );

      // copy from 'm_sourceModule' to 'output' from the beginning:
      using ( Stream sourceStream = m_sourceModule.OpenRead() )
      {
        StreamCopy.Copy( sourceStream, stream, -1 );
      }
    }

    // -------------
    // Internals
    // -------------
    internal static MemoryFile CreatePrefixStorage( Stream prefixSource, long prefixSize )
    {
      if ( prefixSource == null )
        throw new System.ArgumentNullException( "prefixSource" );

      // prefixSize is -1 to copy up to the end of prefixSource, or a positive byte count, so 4096
      // copies 4096 bytes while 0 or -2 throws.
      if ( prefixSize < -1 || prefixSize == 0 )
        ThrowException.ThrowArgumentOutOfRangeException( "prefixSize", prefixSize, "The module size can be -1 for up to end-of-file, or a value greater than 0." );

      // copy prefix to a local MemoryFile:
      MemoryFile moduleStorage = new MemoryFile();

      if ( !moduleStorage.Exists )
        moduleStorage.Create();

      using ( Stream sfxModuleStream = moduleStorage.OpenWrite( true ) )
      {
        StreamCopy.Copy( prefixSource, sfxModuleStream, prefixSize );
      }

      return moduleStorage;
    }

    /// <summary>
    /// The same storage is handed to whichever object is returned. An InvalidSfxModuleException or
    /// LicenseException from XceedSfxPrefix leads to the plain SfxPrefix; any other exception
    /// propagates to the caller.
    /// </summary>
    internal static SfxPrefix CreateSfxPrefix( Stream prefixSource, long prefixSize )
    {
      MemoryFile moduleStorage = CreatePrefixStorage( prefixSource, prefixSize );

      // try to create an XceedSfxPrefix, and if it fails, create
      // a SfxPrefix:
      try
      {
        return new XceedSfxPrefix( moduleStorage, 0 );
      }
      catch ( InvalidSfxModuleException )
      { }
      catch ( LicenseException )
      { }

      // either we couldn't create an XceedSfxPrefix (because it
      // is invalid) or the EXE is corrupt, so return a general
      // SfxPrefix:
      return new SfxPrefix( moduleStorage, 0 );
    }

    // -------------------------------
    // INotifyChanges support
    // -------------------------------

    // ---------------------
    // INotifyChanges IMPL:
    // ---------------------
    private event ChangedEventHandler ChangedStorage;

    event ChangedEventHandler INotifyChanges.Changed
    {
      add
      {
        this.ChangedStorage += value;
      }
      remove
      {
        this.ChangedStorage -= value;
      }
    }

    // fire off the event:
    protected virtual void OnChanged()
    {
      // Subscribers exist only through the explicit INotifyChanges.Changed event; with none,
      // nothing is raised.
      if ( this.ChangedStorage != null )
        this.ChangedStorage( this, new System.EventArgs() );
    }

    // -------------
    // MEMBERS
    // -------------
    internal MemoryFile m_sourceModule;
  }
}
