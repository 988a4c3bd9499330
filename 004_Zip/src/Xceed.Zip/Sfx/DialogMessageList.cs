/*
 * Keeps one editable dialog message for each DialogMessages value in a fixed-size list seeded with
 * thirteen default texts. The enum value cast to int selects the slot. Reads and writes go through
 * the NotifyListBase List* helpers, and OnValidate accepts only strings. Several defaults hold
 * angle-bracket tokens such as <ErrorNumber>, <DestinationFolder>, <DestinationFile> and
 * <DiskNumber>. They are stored exactly as written here.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class DialogMessageList : NotifyListBase
  {
    #region constructor

    /// <summary>
    /// Seeding goes through InternalAdd in array order, so (DialogMessages)i reads the i-th
    /// default.
    /// </summary>
    internal DialogMessageList()
    {
      // Include messages default values
      foreach( string message in DefaultDialogMessages )
        this.InternalAdd( message );
    }

    internal DialogMessageList( DialogMessageList template )
      : base( template )
    {
    }

    #endregion

    public bool Contains( string value )
    {
      return this.ListContains( value );
    }

    /// <summary>
    /// The int from ListIndexOf is cast straight to DialogMessages, so whatever ListIndexOf returns
    /// for a missing string comes back as that numeric enum value.
    /// </summary>
    public DialogMessages IndexOf( string value )
    {
      return (DialogMessages)this.ListIndexOf( value );
    }

    public string this[DialogMessages index]
    {
      get
      {
        return (string)this.ListGetItem( (int)index );
      }

      set
      {
        this.ListSetItem( (int)index, value );
      }
    }

    /// <summary>
    /// Because IsFixedSize is true, clearing blanks each message to string.Empty and keeps every
    /// slot. An indexer lookup still works after a Clear.
    /// </summary>
    public void Clear()
    {
      for( int i = 0; i < this.Count; i++ )
        this[(DialogMessages)i] = string.Empty;
    }

    #region Overrided Methods

    public override bool IsFixedSize
    {
      get
      {
        return true;
      }
    }

    public override bool IsReadOnly
    {
      get
      {
        return false;
      }
    }

    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if( !( value is string ) )
      {
        throw new ArgumentException( "Only string types can be added to a DialogMessageList.", "value" );
      }
    }

    #endregion Overrided Methods
    #region constants

    /// <summary>
    /// Position matters: each entry lines up with the DialogMessages value of the same number. The
    /// empty string at index 4 keeps the later entries aligned.
    /// </summary>
    private static readonly string[] DefaultDialogMessages = new string[] 
    {
      "All files were successfully unzipped.",
      "An error occured while unzipping. One or more files were not succesfully unzipped. The error code is <ErrorNumber>.",
      "Unable to create folder '<DestinationFolder>'.",
      "Welcome to the Xceed Zip Self-Extractor. This program will unzip some files onto your system.",
      "", // No instruction
      "Select the folder where you want to unzip the files to.",
      "A password is required for file:",
      "This self-extracting zip file is part of a multidisk zip file. Please insert the last disk of the set.",
      "Please insert disk #<DiskNumber>.",
      "Are you sure you want to abort the unzipping process?",
      "Folder '<DestinationFolder>' does not exist. Do you want to create it?",
      "The file '<DestinationFile>' already exists. Do you want to overwrite it?",
      "Unzipping file:",
    };

    #endregion

  } //class
} //namespace
