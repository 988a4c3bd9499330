namespace Xceed.Zip.Sfx
{
  using System;
  using System.IO;
  using Xceed.FileSystem;
  using Xceed.Utils.Streams;
  using System.Drawing;

  /// <summary>
  /// The collections are created once per instance and never replaced, and Init hooks their Changed
  /// events so that any edit reaches OnChanged.
  /// </summary>
  public class XceedSfxPrefix : SfxPrefix
  {
    #region Private constants
    /// <summary>
    /// Byte pattern searched for within the module to recognise it; the four version bytes are then
    /// read from wherever that search leaves the stream.
    /// </summary>
    private static readonly byte[] SfxSignature = new byte[] { 0x14, 0xC9, 0x2B, 0x70, 0x5C, 0x45 };
    /// <summary>
    /// Six-byte marker placed before an encoded configuration whose strings use the system default
    /// code page.
    /// </summary>
    private static readonly byte[] ConfigSignature =
      new byte[] { 0x9A, 0xAF, 0xB1, 0x8A, 0xAF, 0xAE };

    /// <summary>
    /// Eight-byte marker for a configuration whose strings are UTF-16; its first three bytes equal
    /// those of the six-byte marker, which is why ReadConfigSignature tracks both candidates byte
    /// by byte.
    /// </summary>
    private static readonly byte[] ConfigSignatureV2 =
      new byte[] { 0x9A, 0xAF, 0xB1, 0x9F, 0xFB, 0x8A, 0xAF, 0xAE };

    /// <summary>
    /// Because the minimum equals the maximum, only a masked version of exactly 0x010300 is
    /// accepted.
    /// </summary>
    private const int MinimumVersion = 0x010300; // 1.3.xx
    private const int MaximumVersion = 0x010300; // 1.3.xx
    /// <summary>
    /// Keeps the middle two bytes of the version word and drops the top release/beta byte and the
    /// lowest byte; for example, 0x10010305 masks to 0x010300.
    /// </summary>
    private const int VersionMask = 0x00FFFF00;

    private const int UnicodeVersion = 0x010300; // 1.3.xx
    /// <summary>
    /// Upper bounds, in bytes, on decoded string lengths; a length read above its bound aborts the
    /// load, and for UTF-16 strings a bound of 0x1E bytes allows 15 characters.
    /// </summary>
    private const int MaximumPasswordSize = 80;
    private const int MaximumFileNameSize = 0xFF;
    private const int MaximumCaptionSize = 0x1E;
    private const int MaximumStringSize = 0x100;
    private const int MaximumMessageSize = 2000;
    private const int MaximumLicenseSize = 8000;
    private const int MaximumTitleSize = 100;

    /// <summary>
    /// Written as they are into every newly encoded configuration, in slots that reading skips.
    /// </summary>
    private const string ShareNameDialogString = "%s on '%c'";
    private const string NetworkDialogString = "Entire Network";
    private const string TrialTitle = "Xceed Zip Self-Extractor - Trial Version";
    private const string TrialMessage =
      "This self-extracting zip file was created with the free trial "
      + "version of Xceed Zip for .NET.  You cannot distribute files "
      + "created with the free trial version of Xceed Zip for .NET.  "
      + "Registering your copy of Xceed Zip for .NET will remove this "
      + "screen.\n\nwww.zip-vendor.example";

    private const string InvalidSfxConfigMessage = "Invalid SFX configuration.";
    #endregion

    #region Private fields
    /// <summary>
    /// Raw copy of the configuration read from a loaded module; while it is non-null,
    /// WriteSfxPrefix replays it byte for byte, and any change sets it to null so the fields are
    /// re-encoded instead.
    /// </summary>
    private MemoryFile m_configuration;
    /// <summary>
    /// True only while SetInternalSourceModule runs, so that change notifications raised during
    /// parsing do not discard m_configuration.
    /// </summary>
    private bool m_keepConfig;
    private int m_configVersion;
    private string m_defaultPassword = string.Empty;
    private string m_defaultDestinationFolder = string.Empty;
    /// <summary>
    /// Lines run after extraction; reading a configuration also puts the legacy glyph file and any
    /// unrecognised before-execute entries here.
    /// </summary>
    private StringList m_executeAfter = new StringList();
    private ExistingFileBehavior m_existingFileBehavior;

    private ExtensionAssociationList m_extensionsToAssociate =
      new ExtensionAssociationList();

    private Icon m_icon;
    private bool m_deleteUnzippedFiles;
    private FileCopyList m_filesToCopy = new FileCopyList();
    private StringList m_dllsToRegister = new StringList();
    private ProgramGroup m_programGroup = new ProgramGroup( "" );
    private RegistryKeyList m_registryKeys = new RegistryKeyList();
    private ButtonCaptionList m_buttonCaptions = new ButtonCaptionList();
    private DialogMessageList m_dialogMessages = new DialogMessageList();
    private DialogStringList m_dialogStrings = new DialogStringList();
    /// <summary>
    /// Chooses UTF-16 or the default code page for every string, and also which signature is
    /// written; loading a module sets it from the signature found.
    /// </summary>
    private bool m_writeUnicodeStrings;

    private string m_trialTitle = string.Empty;
    private string m_trialMessage = string.Empty;
    #endregion

    #region Constructors / Finalizer
    /// <summary>
    /// Init must run so that the collection events are hooked before any edit can happen.
    /// </summary>
    public XceedSfxPrefix( AbstractFile sourceModule )
      : base( sourceModule )
    {
      this.Init();
    }

    /// <summary>
    /// dummy is handed to the base constructor as it is; Init still runs so the collection events
    /// are hooked.
    /// </summary>
    internal XceedSfxPrefix( MemoryFile storageFile, int dummy )
      : base( storageFile, dummy )
    {
      this.Init();
    }

    /// <summary>
    /// Detaches MemberChanged from the nine collections that Init hooked.
    /// </summary>
    ~XceedSfxPrefix()
    {
      // these are required to make the class Finalizable (and avoid creation
      // of an intermediate class with a public finalizer)
      ( ( INotifyChanges )m_executeAfter ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_extensionsToAssociate ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_filesToCopy ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dllsToRegister ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_registryKeys ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_buttonCaptions ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dialogMessages ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dialogStrings ).Changed -= new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_programGroup ).Changed -= new ChangedEventHandler( this.MemberChanged );
    }

    /// <summary>
    /// Subscribes all nine owned collections to MemberChanged, so that adding, removing or editing
    /// entries counts as a change to this prefix.
    /// </summary>
    private void Init()
    {
      ( ( INotifyChanges )m_executeAfter ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_extensionsToAssociate ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_filesToCopy ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dllsToRegister ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_registryKeys ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_buttonCaptions ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dialogMessages ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_dialogStrings ).Changed += new ChangedEventHandler( this.MemberChanged );
      ( ( INotifyChanges )m_programGroup ).Changed += new ChangedEventHandler( this.MemberChanged );
    }
    #endregion

    #region Public Properties

    public string DefaultPassword
    {
      get
      {
        return m_defaultPassword;
      }
      set
      {
        m_defaultPassword = value;
        // Every setter calls OnChanged, which drops the saved configuration so the next write
        // re-encodes all fields.
        this.OnChanged();
      }
    }

    public string DefaultDestinationFolder
    {
      get
      {
        return m_defaultDestinationFolder;
      }
      set
      {
        m_defaultDestinationFolder = value;
        this.OnChanged();
      }
    }

    /// <summary>
    /// The returned collections are live; editing them raises Changed and therefore OnChanged.
    /// </summary>
    public StringList ExecuteAfter
    {
      get
      {
        return m_executeAfter;
      }
    }

    public ExistingFileBehavior ExistingFileBehavior
    {
      get
      {
        return m_existingFileBehavior;
      }
      set
      {
        // Enum.IsDefined rejects values outside the declared members, such as an arbitrary integer
        // cast to the enum.
        if( !Enum.IsDefined( typeof( ExistingFileBehavior ), value ) )
          throw new ArgumentException( "Unknown enumeration value.", "value" );

        m_existingFileBehavior = value;
        this.OnChanged();
      }
    }

    public ExtensionAssociationList ExtensionsToAssociate
    {
      get
      {
        return m_extensionsToAssociate;
      }
    }

    public FileCopyList FilesToCopy
    {
      get
      {
        return m_filesToCopy;
      }
    }

    public StringList DllsToRegister
    {
      get
      {
        return m_dllsToRegister;
      }
    }

    public Icon Icon
    {
      get
      {
        return m_icon;
      }
      set
      {
        Icon oldIcon = m_icon;

        if( value == null )
          m_icon = null;
        else
        {
          // Only 32x32 icons are accepted; WriteSfxPrefix patches the module only when the saved
          // icon is exactly 766 bytes long.
          if( ( value.Width != 32 ) || ( value.Height != 32 ) )
            throw new ArgumentException( "The icon size must be 32 by 32.", "Icon" );

          // we need to clone the icon because it is bound to the Stream objects
          MemoryStream stream = new MemoryStream( 1024 );
          try
          {
            value.Save( stream );

            // Rewinds so that the new Icon reads the bytes that were just saved.
            stream.Seek( 0, SeekOrigin.Begin );
            m_icon = new Icon( stream );
          }
          finally
          {
            stream.Close();
          }
        }

        // the old icon is disposed once the new one is in place, as it may be the one assigned
        if( oldIcon != null )
          oldIcon.Dispose();

        this.OnChanged();
      }
    }

    public bool DeleteUnzippedFiles
    {
      get
      {
        return m_deleteUnzippedFiles;
      }
      set
      {
        m_deleteUnzippedFiles = value;
        this.OnChanged();
      }
    }

    public ProgramGroup ProgramGroup
    {
      get
      {
        return m_programGroup;
      }
    }

    public RegistryKeyList RegistryKeys
    {
      get
      {
        return m_registryKeys;
      }
    }

    public ButtonCaptionList ButtonCaptions
    {
      get
      {
        return m_buttonCaptions;
      }
    }

    public DialogMessageList DialogMessages
    {
      get
      {
        return m_dialogMessages;
      }
    }

    public DialogStringList DialogStrings
    {
      get
      {
        return m_dialogStrings;
      }
    }

    public bool WriteConfigurationStringsAsUnicode
    {
      get
      {
        return m_writeUnicodeStrings;
      }
      set
      {
        m_writeUnicodeStrings = value;
        this.OnChanged();
      }
    }
    #endregion

    /// <summary>
    /// Validates a module and splits it into the executable part and the configuration. Example:
    /// version bytes 10 01 03 05 give 0x10010305; the top byte 0x10 passes, and the masked 0x010300
    /// is within range.
    /// </summary>
    protected override void SetInternalSourceModule( MemoryFile sourceModule )
    {
      try
      {
        using( Stream sourceStream = sourceModule.OpenRead() )
        {
          // The signature may occur anywhere within the module's size, and the version is read
          // from the position the search leaves.
          if( !IsXceedSfx( sourceStream, sourceModule.Size ) )
            throw new InvalidSfxModuleException( "This module is not recognized as an Xceed Sfx Module." );

          int version = GetXceedSfxVersion( sourceStream );
          // The top byte must be 0x10 or 0x20; the constant 0xFF000000 needs unchecked because it
          // exceeds int.MaxValue.
          if( ( ( version & unchecked( (int)0xFF000000 ) ) != 0x10000000 ) // Release version
            && ( ( version & unchecked( (int)0xFF000000 ) ) != 0x20000000 ) ) // Beta version
            throw new InvalidSfxModuleException( "This module is not recognized as an Xceed Sfx Module." );

          version &= VersionMask;
          if( version < MinimumVersion || version > MaximumVersion )
            throw new InvalidSfxModuleException( "The version of this Xceed Sfx Module is not supported." );

          m_configVersion = version;
          // Position just after the version word; every byte from here to the end is treated as
          // configuration.
          long startPos = sourceStream.Position;

          // is there a configuration?
          if( startPos < sourceModule.Size )
          {
            // Set before parsing so that list edits made by ReadConfiguration do not null
            // m_configuration through OnChanged.
            m_keepConfig = true;
            this.ReadConfiguration( sourceStream, sourceModule.Size - startPos );
          }

          // get rid of the rest of the stream
          sourceStream.SetLength( startPos );
        }

        // Runs while m_keepConfig is still true, so any change notification it raises keeps the
        // copied configuration.
        base.SetInternalSourceModule( sourceModule );
      }
      finally
      {
        // Reset even when loading fails, so later edits discard the saved configuration again.
        m_keepConfig = false;
      }
    }

    /// <summary>
    /// Writes the module followed by the configuration; when an icon is set, a temporary copy of
    /// the module is patched and written, and the original is put back afterwards.
    /// </summary>
    protected internal override void WriteSfxPrefix( Stream stream )
    {
      MemoryFile originalModule = null;
      if( m_icon != null )
      {
        // The loaded module is swapped for a copy so that the patch never alters it.
        originalModule = m_sourceModule;
        m_sourceModule = new MemoryFile();
        originalModule.CopyTo( m_sourceModule, true );
        MemoryStream iconStream = new MemoryStream();
        try
        {
          m_icon.Save( iconStream );
        }
        finally
        {
          // MemoryStream.ToArray still returns the contents after Close, so the bytes are taken
          // after the stream is closed.
          iconStream.Close();
        }

        byte[] iconBytes = iconStream.ToArray();
        // Patching happens only for a saved icon of exactly 766 bytes, and other sizes leave the
        // module's icon as it is. Byte 42 is set to 0x80 before the pattern is copied, so the
        // pattern holds bytes 22 to 45 including that change.
        if( iconBytes.Length == 766 )
        {
          iconBytes[42] = 0x80;
          byte[] iconPattern = new byte[24];
          Array.Copy( iconBytes, 22, iconPattern, 0, iconPattern.Length );
          // A value of -1 means the pattern was not found, and nothing is written.
          long replaceIndex = -1;
          using( Stream readStream = m_sourceModule.OpenRead() )
          {
            StreamSearcher searcher = new StreamSearcher( readStream );
            if( searcher.Find( iconPattern ) )
            {
              // The write starts at the position where the searcher left the read stream.
              replaceIndex = readStream.Position;
            }
          }
          if( replaceIndex != -1 )
          {
            using( Stream writeStream = m_sourceModule.OpenWrite( false ) )
            {
              writeStream.Seek( replaceIndex, SeekOrigin.Begin );
              // Writes the icon bytes that follow the pattern, 766 - 22 - 24 = 720 bytes, over the
              // module starting at that position.
              writeStream.Write(
                iconBytes,
                22 + iconPattern.Length,
                iconBytes.Length - 22 - iconPattern.Length );
            }
          }
        }
      }

      base.WriteSfxPrefix( stream );

      // The patched copy is deleted and the original module reference is restored.
      if( originalModule != null )
      {
        m_sourceModule.Delete();
        m_sourceModule = originalModule;
      }

      // A null saved copy means the settings changed or nothing was loaded, so every field is
      // re-encoded; the order must match ReadConfiguration exactly because the key advances after
      // each field.
      if( m_configuration == null )
      {
        BinaryWriter writer =
          new BinaryWriter( new TransientStream( stream ) );
        try
        {
          WriteConfigSignature( writer, m_writeUnicodeStrings );

          // we wont use real encryption for hiding our strings... this simple
          // algorithm will do the job (this method is not secure at all!; it
          // is only used to trick the people who can use the function
          // findstr)
          // this key is used for encoding/decoding the strings
          ushort key = 0x3C96;

          // The eight show-dialog flags are derived from whether each message is non-empty, and
          // reading discards them.
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder].Length > 0 ), ref key );
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction].Length > 0 ), ref key );

          // Button captions 0 through 10, eleven entries in enum order; Agree and Refuse are
          // written separately near the end.
          for( int i = 0; i <= 10; i++ )
            WriteEncodedString( writer, m_buttonCaptions[(Buttons)i], m_writeUnicodeStrings, ref key );

          WriteEncodedString( writer, m_defaultPassword, m_writeUnicodeStrings, ref key );
          // Written as a raw word, and reading rejects any value above 3.
          WriteEncodedWord( writer, (ushort)m_existingFileBehavior, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_defaultDestinationFolder ), m_writeUnicodeStrings, ref key );
          // Empty placeholder; when reading, a non-empty value in this slot is moved into
          // ExecuteAfter.
          WriteEncodedString( writer, string.Empty, m_writeUnicodeStrings, ref key ); // obsolete glyphFile

          // file copies, programs to run after unzip, registry values to
          // set, tags for other access
          string beforeExecute = string.Empty;
          // Entries are joined by CRLF in this order: copies (#Csrc|dst), DLL registrations (#R),
          // registry values (#K), then plain ExecuteAfter commands; ReadConfiguration recognises
          // the prefixes case-insensitively and treats anything else as a command.
          foreach( FileCopy fileCopy in m_filesToCopy )
          {
            if( beforeExecute.Length > 0 )
              beforeExecute += "\r\n";

            beforeExecute += "#C" + fileCopy.SourceFileName + "|" + fileCopy.DestinationFileName;
          }

          foreach( string dllFile in m_dllsToRegister )
          {
            if( beforeExecute.Length > 0 )
              beforeExecute += "\r\n";

            beforeExecute += "#R" + dllFile;
          }

          foreach( RegistryKey registryKey in m_registryKeys )
          {
            if( beforeExecute.Length > 0 )
              beforeExecute += "\r\n";

            string value = "#K" + registryKey.KeyName + "|" + registryKey.ValueName + "|";
            // Int values are written as bare decimal, byte arrays as X"..." and anything else as a
            // quoted ToString(); the reader tells them apart by their leading characters.
            if( registryKey.Value is int )
            {
              value += (int)registryKey.Value;
            }
            else if( registryKey.Value is byte[] )
            {
              // Each byte becomes \x followed by three uppercase hex digits, so { 0x1F, 0xA0 } is
              // written as X"\x01F\x0A0".
              value += "X\"";
              foreach( byte binByte in (byte[])registryKey.Value )
                value += "\\x" + binByte.ToString( "X3" );
              value += "\"";
            }
            else
            {
              value += "\"" + registryKey.Value.ToString() + "\"";
            }

            beforeExecute += value;
          }

          foreach( string exe in m_executeAfter )
          {
            if( beforeExecute.Length > 0 )
              beforeExecute += "\r\n";

            beforeExecute += exe;
          }

          // The whole list is one string, and the reader limits its byte length to
          // MaximumMessageSize.
          WriteEncodedString( writer, ReplaceNewVariables( beforeExecute ), m_writeUnicodeStrings, ref key );

          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertLastDisk] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertDisk] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.AbortUnzip] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Overwrite] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress] ), m_writeUnicodeStrings, ref key );

          WriteEncodedString( writer, ReplaceNewVariables( m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.ProgressBar] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.Title] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.CurrentFolder] ), m_writeUnicodeStrings, ref key );
          // Fixed strings fill two slots that reading skips.
          WriteEncodedString( writer, ShareNameDialogString, m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, NetworkDialogString, m_writeUnicodeStrings, ref key );

          // Trial builds embed the trial title; otherwise an empty string keeps the slot.
          if( Xceed.Zip.Licenser.IsTrial )
            WriteEncodedString( writer, TrialTitle, m_writeUnicodeStrings, ref key );
          else
            WriteEncodedString( writer, "", m_writeUnicodeStrings, ref key );

          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder] ), m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction] ), m_writeUnicodeStrings, ref key );

          if( Xceed.Zip.Licenser.IsTrial )
            WriteEncodedString( writer, TrialMessage, m_writeUnicodeStrings, ref key );
          else
            WriteEncodedString( writer, "", m_writeUnicodeStrings, ref key );

          // program group
          WriteEncodedString( writer, ReplaceNewVariables( m_programGroup.Title ), m_writeUnicodeStrings, ref key );

          string programItems = string.Empty;
          // Items are stored as FileToOpen|Description, one per CRLF-separated line.
          foreach( ProgramGroupItem item in m_programGroup.Items )
          {
            if( programItems.Length > 0 )
              programItems += "\r\n";

            programItems += item.FileToOpen + "|" + item.Description;
          }
          WriteEncodedString( writer, ReplaceNewVariables( programItems ), m_writeUnicodeStrings, ref key );

          // extension associations
          string extensions = string.Empty;
          foreach( ExtensionAssociation assoc in m_extensionsToAssociate )
          {
            if( extensions.Length > 0 )
              extensions += "\r\n";

            // Three fields per line; reading requires exactly three parts after splitting on '|'.
            extensions += assoc.Extension + "|" + assoc.Application + "|" + assoc.Description;
          }

          WriteEncodedString( writer, ReplaceNewVariables( extensions ), m_writeUnicodeStrings, ref key );
          WriteEncodedBoolean( writer, m_deleteUnzippedFiles, ref key );

          WriteEncodedString( writer, ReplaceNewVariables( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License] ), m_writeUnicodeStrings, ref key );
          // The license text comes before its show flag, which is again derived from whether the
          // text is non-empty.
          WriteEncodedBoolean( writer, ( m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License].Length > 0 ), ref key );

          WriteEncodedString( writer, m_buttonCaptions[Buttons.Agree], m_writeUnicodeStrings, ref key );
          WriteEncodedString( writer, m_buttonCaptions[Buttons.Refuse], m_writeUnicodeStrings, ref key );

          // Four zero words keep slots that reading discards.
          WriteEncodedWord( writer, 0, ref key ); // obsolete background color
          WriteEncodedWord( writer, 0, ref key ); // obsolete foreground color
          WriteEncodedWord( writer, 0, ref key ); // obsolete progress color
          WriteEncodedWord( writer, 0, ref key ); // obsolete signature color

          WriteEncodedBoolean( writer, false, ref key ); // obsolete showGlyph
        }
        finally
        {
          writer.Close();
        }
      }
      else
      {
        // then append the configuration we copied in the other module
        using( Stream reader = m_configuration.OpenRead() )
        {
          // Replays the unmodified configuration copied from the loaded module, including its
          // original signature and string encoding.
          StreamCopy.Copy( reader, stream, m_configuration.Size );
        }
      }
    }

    /// <summary>
    /// Called by every setter and, through MemberChanged, by every collection edit.
    /// </summary>
    protected override void OnChanged()
    {
      // this will clear the configuration only if it is unmodified
      if( !m_keepConfig )
        m_configuration = null;

      base.OnChanged();
    }

    #region Internal static methods
    /// <summary>
    /// Limits the signature search to maxSize bytes of the stream; SetInternalSourceModule reads
    /// the version word from wherever this leaves the stream.
    /// </summary>
    internal static bool IsXceedSfx( Stream prefix, long maxSize )
    {
      using( Stream isolatedPrefix =
        new WindowStream( new TransientStream( prefix ), 0, maxSize ) )
      {
        StreamSearcher searcher = new StreamSearcher( isolatedPrefix );
        return searcher.Find( SfxSignature );
      }
    }

    /// <summary>
    /// Reads exactly four bytes, looping because Read may return fewer, and combines them
    /// big-endian, so bytes 10 01 03 00 give 0x10010300; it throws EndOfStreamException if the
    /// stream ends first.
    /// </summary>
    internal static int GetXceedSfxVersion( Stream prefix )
    {
      byte[] buffer = new byte[4];
      int position = 0;
      while( position < 4 )
      {
        int read = prefix.Read( buffer, position, buffer.Length - position );
        if( read == 0 )
          throw new EndOfStreamException( "Premature end of stream reached." );

        position += read;
      }

      return buffer[3] + ( buffer[2] << 8 ) + ( buffer[1] << 16 ) + ( buffer[0] << 24 );
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Copies the remaining size bytes into a new MemoryFile and keeps it as m_configuration, then
    /// decodes it field by field in the same order WriteSfxPrefix writes.
    /// </summary>
    private void ReadConfiguration( Stream moduleStream, long size )
    {
      // The copy into a MemoryFile is limited to int.MaxValue bytes.
      if( size > int.MaxValue )
        throw new OverflowException( "Cannot handle configurations bigger than 2 gigs." );

      MemoryFile configuration = new MemoryFile();
      if( !configuration.Exists )
        configuration.Create();

      using( Stream configurationStream = configuration.OpenWrite( true ) )
      {
        StreamCopy.Copy( moduleStream, configurationStream, size );
      }

      m_configuration = configuration;

      BinaryReader reader = new BinaryReader( m_configuration.OpenRead() );
      try
      {
        bool readUnicodeStrings;
        ReadConfigSignature( reader, out readUnicodeStrings );
        // The signature found also decides the encoding that later writes use.
        m_writeUnicodeStrings = readUnicodeStrings;

        // Same starting key as WriteSfxPrefix; each read advances it, so skipping a field would
        // misdecode everything after it.
        ushort key = 0x3C96;

        // These flags are read only to advance the stream and the key, because the writer derives
        // them from the message text.
        ReadEncodedBoolean( reader, ref key ); //show destination folder dialog
        ReadEncodedBoolean( reader, ref key ); //show progress dialog
        ReadEncodedBoolean( reader, ref key ); //show the password dialog
        ReadEncodedBoolean( reader, ref key ); //show create directory dialog
        ReadEncodedBoolean( reader, ref key ); //show UnZIP done dialog
        ReadEncodedBoolean( reader, ref key ); //show UnZIP error dialog
        ReadEncodedBoolean( reader, ref key ); //show create directory failed dialog
        ReadEncodedBoolean( reader, ref key ); //show introduction screen

        // modify button captions
        for( int i = 0; i <= 10; i++ )
          m_buttonCaptions[(Buttons)i] = ReadEncodedString(
            reader,
            MaximumCaptionSize,
            readUnicodeStrings,
            ref key );

        // modify default password
        m_defaultPassword = ReadEncodedString( reader, MaximumPasswordSize, readUnicodeStrings, ref key );

        // what to do with existing files
        ushort existingAction = ReadEncodedWord( reader, ref key );
        // Any word above 3 aborts the load.
        if( ( existingAction < 0 ) || ( existingAction > 3 ) )
          throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

        m_existingFileBehavior = (ExistingFileBehavior)existingAction;

        // default destination folder
        string encodedString = ReadEncodedString( reader, MaximumFileNameSize, readUnicodeStrings, ref key );
        m_defaultDestinationFolder = ReplaceOldVariables( encodedString, false );

        // These four lists are rebuilt from the configuration; the program group and the
        // extensions are cleared further down.
        m_executeAfter.Clear();
        m_filesToCopy.Clear();
        m_dllsToRegister.Clear();
        m_registryKeys.Clear();

        // glyph file (obsolete)
        encodedString = ReadEncodedString( reader, MaximumFileNameSize, readUnicodeStrings, ref key );
        // A non-empty legacy glyph file is kept as the first ExecuteAfter entry.
        if( encodedString.Length > 0 )
          m_executeAfter.Add( ReplaceOldVariables( encodedString, false ) );

        // things to do before executing the programs
        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        // Placeholders are converted on the whole text before it is split into entries.
        StringList specials = new StringList( ReplaceOldVariables( encodedString, false ) );
        foreach( string special in specials )
        {
          if( special.Length > 0 )
          {
            bool legacyCommand = true;
            // An entry is special only if it starts with '#' followed by a letter and at least one
            // more character, so "#R" alone stays a legacy command.
            if( ( special[0] == '#' ) && ( special.Length > 1 ) )
            {
              string subSpecial = special.Substring( 2, special.Length - 2 );
              if( ( subSpecial != null ) && ( subSpecial.Length > 0 ) )
              {
                switch( special[1] )
                {
                  case 'C':
                  case 'c':
                    {
                      // Exactly one '|' is required, so "#Ca.txt|b.txt" copies a.txt to b.txt,
                      // while a name containing '|' aborts the load.
                      string[] splitSpecial = subSpecial.Split( new char[] { '|' } );
                      if( splitSpecial.Length != 2 )
                        throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

                      m_filesToCopy.Add( splitSpecial[0], splitSpecial[1] );
                      legacyCommand = false;
                      break;
                    }
                  case 'R':
                  case 'r':
                    {
                      m_dllsToRegister.Add( subSpecial );
                      legacyCommand = false;
                      break;
                    }
                  case 'K':
                  case 'k':
                    {
                      string[] splitSpecial = subSpecial.Split( new char[] { '|' } );
                      object value = null;

                      if( splitSpecial.Length != 3 )
                        throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

                      // A value that is empty or starts with a quote must also end with one, and
                      // its quotes are stripped, so "abc" in quotes gives abc and an empty value
                      // aborts.
                      if( splitSpecial[2].Length == 0 || splitSpecial[2].StartsWith( "\"" ) )
                      {
                        if( !splitSpecial[2].EndsWith( "\"" ) )
                        {
                          throw new InvalidSfxModuleException( InvalidSfxConfigMessage );
                        }

                        value = splitSpecial[2].Substring( 1, splitSpecial[2].Length - 2 );
                      }
                      else if( splitSpecial[2].StartsWith( "X\"" ) && splitSpecial[2].EndsWith( "\"" ) )
                      {
                        // binary value, as written: X"\xHHH\xHHH..."
                        string[] hexBytes = splitSpecial[2].Substring( 2, splitSpecial[2].Length - 3 ).Split( new string[] { "\\x" }, StringSplitOptions.RemoveEmptyEntries );
                        // Each piece is parsed as base 16, so X"\x01F\x0A0" yields { 0x1F, 0xA0 },
                        // and a piece that is not hex throws from Convert.ToByte.
                        value = Array.ConvertAll( hexBytes, hexByte => Convert.ToByte( hexByte, 16 ) );
                      }
                      else
                      {
                        try
                        {
                          // Anything else must parse as an int, or the load aborts with
                          // InvalidSfxModuleException.
                          value = int.Parse( splitSpecial[2] );
                        }
                        catch
                        {
                          throw new InvalidSfxModuleException( InvalidSfxConfigMessage );
                        }
                      }

                      m_registryKeys.Add( splitSpecial[0], splitSpecial[1], value );
                      legacyCommand = false;
                      break;
                    }
                }
              }
            }

            // Entries not recognised above, including those that only start with '#', are kept as
            // ExecuteAfter commands.
            if( legacyCommand )
              m_executeAfter.Add( special );
          }
        }

        // prompt for destination folder
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.DestinationFolder] = ReplaceOldVariables( encodedString, false );

        // prompt for password
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Password] = ReplaceOldVariables( encodedString, false );

        // last disk
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertLastDisk] = ReplaceOldVariables( encodedString, false );

        // next disk
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        // InsertDisk and, further down, Error are the only texts read with allowNumbers, so only
        // there do %n and %e become number placeholders.
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.InsertDisk] = ReplaceOldVariables( encodedString, true );

        // abort
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.AbortUnzip] = ReplaceOldVariables( encodedString, false );

        // create folder
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.CreateFolder] = ReplaceOldVariables( encodedString, false );

        // overwrite
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Overwrite] = ReplaceOldVariables( encodedString, false );

        // progress
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Progress] = ReplaceOldVariables( encodedString, false );

        // progress bar
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.ProgressBar] = ReplaceOldVariables( encodedString, false );

        // title
        encodedString = ReadEncodedString( reader, MaximumTitleSize, readUnicodeStrings, ref key );
        m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.Title] = ReplaceOldVariables( encodedString, false );

        // current folder
        encodedString = ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key );
        m_dialogStrings[Xceed.Zip.Sfx.DialogStrings.CurrentFolder] = ReplaceOldVariables( encodedString, false );

        ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key ); // obsolete shareNameDialogString
        ReadEncodedString( reader, MaximumStringSize, readUnicodeStrings, ref key ); // obsolete networkDialogString

        // trial title
        m_trialTitle = ReadEncodedString( reader, MaximumTitleSize, readUnicodeStrings, ref key );

        // success message
        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Success] = ReplaceOldVariables( encodedString, false );

        // error message
        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Error] = ReplaceOldVariables( encodedString, true );

        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.ErrorCreatingFolder] = ReplaceOldVariables( encodedString, false );

        // introduction message
        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.Introduction] = ReplaceOldVariables( encodedString, false );

        // trial message
        m_trialMessage = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );

        // read the programs in the program group
        m_programGroup.Items.Clear();

        encodedString = ReadEncodedString( reader, MaximumTitleSize, readUnicodeStrings, ref key );
        m_programGroup.Title = ReplaceOldVariables( encodedString, false );

        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        specials = new StringList( ReplaceOldVariables( encodedString, false ) );
        foreach( string special in specials )
        {
          string[] splitSpecial = special.Split( new char[] { '|' } );
          if( ( splitSpecial == null ) || ( splitSpecial.Length != 2 ) )
            throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

          // Stored as file|description; Add receives the two parts in swapped order, second part
          // first.
          m_programGroup.Items.Add( splitSpecial[1], splitSpecial[0] );
        }

        // read the modified extensions
        m_extensionsToAssociate.Clear();

        encodedString = ReadEncodedString( reader, MaximumMessageSize, readUnicodeStrings, ref key );
        specials = new StringList( ReplaceOldVariables( encodedString, false ) );
        foreach( string special in specials )
        {
          string[] splitSpecial = special.Split( new char[] { '|' } );
          if( ( splitSpecial == null ) || ( splitSpecial.Length != 3 ) )
            throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

          m_extensionsToAssociate.Add( splitSpecial[0], splitSpecial[1], splitSpecial[2] );
        }

        m_deleteUnzippedFiles = ReadEncodedBoolean( reader, ref key );

        encodedString = ReadEncodedString( reader, MaximumLicenseSize, readUnicodeStrings, ref key );
        m_dialogMessages[Xceed.Zip.Sfx.DialogMessages.License] = ReplaceOldVariables( encodedString, false );
        ReadEncodedBoolean( reader, ref key ); //show license dialog

        // Agree and Refuse are read after the license text, separately from the first eleven
        // captions.
        m_buttonCaptions[Buttons.Agree] = ReadEncodedString( reader, MaximumCaptionSize, readUnicodeStrings, ref key );
        m_buttonCaptions[Buttons.Refuse] = ReadEncodedString( reader, MaximumCaptionSize, readUnicodeStrings, ref key );

        ReadEncodedWord( reader, ref key ); // obsolete background color
        ReadEncodedWord( reader, ref key ); // obsolete foreground color
        ReadEncodedWord( reader, ref key ); // obsolete progress color
        ReadEncodedWord( reader, ref key ); // obsolete signature color

        ReadEncodedBoolean( reader, ref key ); // obsolete showGlyph
      }
      finally
      {
        reader.Close();
      }
    }

    private void MemberChanged( object sender, EventArgs e )
    {
      this.OnChanged();
    }

    /// <summary>
    /// Reads up to eight bytes while tracking two candidates, the six-byte default-code-page
    /// signature and the eight-byte Unicode one. At index six, if only the six-byte one still
    /// matches, the loop stops so exactly six bytes are consumed; otherwise it reads on to eight. A
    /// byte that matches neither candidate aborts the load.
    /// </summary>
    private static void ReadConfigSignature( BinaryReader reader, out bool readUnicodeStrings )
    {
      bool valid1x = true;
      bool validUnicode = true;
      int compareLength = ConfigSignature.Length;
      for( int i = 0, length = ConfigSignatureV2.Length;
        i < length; i++ )
      {
        if( ( i == compareLength ) && valid1x && !validUnicode )
          break;

        byte inputByte = reader.ReadByte();
        if( inputByte != ConfigSignatureV2[i] )
          validUnicode = false;

        // only one of those two conditions should occur, otherwise invalid
        // module
        if(
          ( i < compareLength )
          && ( inputByte != ConfigSignature[i] ) )
          valid1x = false;

        if( !valid1x && !validUnicode )
          throw new InvalidSfxModuleException( InvalidSfxConfigMessage );
      }

      // True only when all eight bytes matched the Unicode signature.
      readUnicodeStrings = validUnicode;
    }

    /// <summary>
    /// Picks the signature that tells the reader which string encoding follows.
    /// </summary>
    private static void WriteConfigSignature( BinaryWriter writer, bool writeUnicodeStrings )
    {
      byte[] signatureToWrite;
      if( !writeUnicodeStrings )
        signatureToWrite = ConfigSignature;
      else
        signatureToWrite = ConfigSignatureV2;

      writer.Write( signatureToWrite, 0, signatureToWrite.Length );
    }

    /// <summary>
    /// Decodes a length word (rotate left 11, then XOR with the key), then ceil(length/2) data
    /// words (rotate left 9, then XOR). The key rotates left by 1 after the length and by 2 after
    /// each word, and only the first length bytes are converted, so the pad byte of an odd length
    /// is dropped.
    /// </summary>
    private static string ReadEncodedString( BinaryReader reader, int maxLength, bool readAsUnicode, ref ushort key )
    {
      // stored as WORD
      ushort length = reader.ReadUInt16();
      length = ShiftAndEncode( length, 11, key );
      key = ShiftAndEncode( key, 1, 0 );

      // if length is too big, there might be a problem decrypting or a
      // problem with the file; abort immediately
      if( length > maxLength )
        throw new InvalidSfxModuleException( InvalidSfxConfigMessage );

      // string is char of TCHAR[] on even boundary
      int lengthInBytes = ( ( length + 1 ) / 2 ) * 2; // this calculation rounds length _up_ to the nearest 2 bytes (even number)

      // For example, a length of 3 needs 4 bytes, so two words are read and GetString uses only
      // the first 3 bytes.
      byte[] bytes = new byte[lengthInBytes];

      ushort currentOffset = 0;

      for( int i = 0; i < lengthInBytes; i += 2 )
      {
        ushort value = reader.ReadUInt16();
        value = ShiftAndEncode( value, 9, key );

        bytes[currentOffset] = (byte)( value & 0xFF );
        bytes[currentOffset + 1] = (byte)( value >> 8 );

        currentOffset += 2;

        key = ShiftAndEncode( key, 2, 0 );
      }

      // The choice between the default code page and UTF-16 must match the flag that the signature
      // gave.
      if( !readAsUnicode )
        return System.Text.Encoding.Default.GetString( bytes, 0, length );
      else
        return System.Text.Encoding.Unicode.GetString( bytes, 0, length );
    }

    /// <summary>
    /// Mirror of ReadEncodedString: rotating left 5 after the XOR is undone by the reader's rotate
    /// left 11 (a rotate right 5) plus XOR, and 7 pairs with 9 for data words in the same way. The
    /// length is in bytes, two per char for UTF-16 and the encoded byte count otherwise.
    /// </summary>
    private static void WriteEncodedString( BinaryWriter writer, string value, bool writeAsUnicode, ref ushort key )
    {
      byte[] bytes;
      ushort length;

      if( !writeAsUnicode )
        length = (ushort)System.Text.Encoding.Default.GetByteCount( value );
      else
        length = (ushort)( value.Length * 2 );

      // stored as WORD
      writer.Write( EncodeAndShift( length, 5, key ) );
      key = ShiftAndEncode( key, 1, 0 );

      if( !writeAsUnicode )
        bytes = System.Text.Encoding.Default.GetBytes( value );
      else
        bytes = System.Text.Encoding.Unicode.GetBytes( value );

      // Packs bytes little-endian in pairs, and for an odd length the last word has a zero high
      // byte; for example, ANSI "abc" writes 'a' | 'b' << 8 and then 'c'.
      for( int i = 0; i < length; i += 2 )
      {
        ushort toWrite = bytes[i];

        if( ( i + 1 ) < length )
          toWrite |= (ushort)( bytes[i + 1] << 8 );

        writer.Write( EncodeAndShift( toWrite, 7, key ) );

        key = ShiftAndEncode( key, 2, 0 );
      }
    }

    /// <summary>
    /// Reverse of WriteEncodedWord; the key then rotates left 3 on both sides.
    /// </summary>
    private static ushort ReadEncodedWord( BinaryReader reader, ref ushort key )
    {
      ushort value = ShiftAndEncode( reader.ReadUInt16(), 11, key );
      key = ShiftAndEncode( key, 3, 0 );

      return value;
    }

    /// <summary>
    /// With the starting key 0x3C96, the value 1 becomes 1 ^ 0x3C96 = 0x3C97, which rotates left 5
    /// to 0x92E7; the reader rotates 0x92E7 left 11 back to 0x3C97 and XORs with the key to get 1.
    /// </summary>
    private static void WriteEncodedWord( BinaryWriter writer, ushort value, ref ushort key )
    {
      writer.Write( EncodeAndShift( value, 5, key ) );

      key = ShiftAndEncode( key, 3, 0 );
    }

    /// <summary>
    /// Any non-zero word counts as true.
    /// </summary>
    private static bool ReadEncodedBoolean( BinaryReader reader, ref ushort key )
    {
      return ( ReadEncodedWord( reader, ref key ) != 0 );
    }

    private static void WriteEncodedBoolean( BinaryWriter writer, bool value, ref ushort key )
    {
      XceedSfxPrefix.WriteEncodedWord( writer, (ushort)( value ? 1 : 0 ), ref key );
    }

    /// <summary>
    /// 16-bit rotate left by leftShift, then XOR; with key 0 it is a plain rotation used to advance
    /// the key, so 0x3C96 rotated left 1 gives 0x792C.
    /// </summary>
    private static ushort ShiftAndEncode( ushort value, int leftShift, ushort key )
    {
      // left shift the input value
      uint tempValue = value;
      tempValue = ( ( tempValue << leftShift ) | ( tempValue >> ( 16 - leftShift ) ) ) & 0xFFFF;

      // XOR with key
      tempValue ^= key;

      return (ushort)tempValue;
    }

    /// <summary>
    /// XOR first, then rotate left; this is the inverse of ShiftAndEncode with the complementary
    /// shift (5 against 11, 7 against 9).
    /// </summary>
    private static ushort EncodeAndShift( ushort value, int leftShift, ushort key )
    {
      // XOR with key
      uint tempValue = value;
      tempValue ^= key;

      // left shift the input value
      tempValue = ( ( tempValue << leftShift ) | ( tempValue >> ( 16 - leftShift ) ) ) & 0xFFFF;

      return (ushort)tempValue;
    }

    /// <summary>
    /// Turns the module's %-codes into the &lt;Name&gt; placeholders that the properties expose.
    /// With allowNumbers, "Disk %n" becomes "Disk &lt;DiskNumber&gt;"; without it, %n stays literal
    /// and %e becomes &lt;SfxFolder&gt;.
    /// </summary>
    private static string ReplaceOldVariables( string oldString, bool allowNumbers )
    {
      // %n is used for disk numbers, %e is used for error numbers
      // we must change these values before we change the value of ERROR... when
      // the value of ERROR is changed to %e, and then again when the value of
      // NUMBER is changed to %n
      if( allowNumbers )
      {
        oldString = oldString.Replace( "%e", "<ErrorNumber>" );
        oldString = oldString.Replace( "%n", "<DiskNumber>" );
      }

      oldString = oldString.Replace( "%f", "<DestinationFile>" );
      oldString = oldString.Replace( "%d", "<DestinationFolder>" );
      oldString = oldString.Replace( "%p", "<ProgramFilesFolder>" );
      oldString = oldString.Replace( "%r", "<RandomFolder>" );
      oldString = oldString.Replace( "%e", "<SfxFolder>" );
      oldString = oldString.Replace( "%v", "<SystemDrive>" );
      oldString = oldString.Replace( "%s", "<SystemFolder>" );
      oldString = oldString.Replace( "%t", "<TempFolder>" );
      oldString = oldString.Replace( "%w", "<WindowsFolder>" );

      return oldString;
    }

    /// <summary>
    /// Reverse mapping applied before writing; both &lt;ErrorNumber&gt; and &lt;SfxFolder&gt; are
    /// written as %e.
    /// </summary>
    private static string ReplaceNewVariables( string oldString )
    {
      oldString = oldString.Replace( "<ErrorNumber>", "%e" );
      oldString = oldString.Replace( "<DiskNumber>", "%n" );
      oldString = oldString.Replace( "<DestinationFile>", "%f" );
      oldString = oldString.Replace( "<DestinationFolder>", "%d" );
      oldString = oldString.Replace( "<ProgramFilesFolder>", "%p" );
      oldString = oldString.Replace( "<RandomFolder>", "%r" );
      oldString = oldString.Replace( "<SfxFolder>", "%e" );
      oldString = oldString.Replace( "<SystemDrive>", "%v" );
      oldString = oldString.Replace( "<SystemFolder>", "%s" );
      oldString = oldString.Replace( "<TempFolder>", "%t" );
      oldString = oldString.Replace( "<WindowsFolder>", "%w" );

      return oldString;
    }
    #endregion
  }
}
