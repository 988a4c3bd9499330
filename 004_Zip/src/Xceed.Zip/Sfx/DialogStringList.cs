/*
 * Keeps the general dialog strings, one per DialogStrings value, in a fixed-size list seeded with
 * three defaults. The enum value cast to int is the list position. Access goes through the
 * NotifyListBase List* helpers. OnValidate allows only strings, and Clear empties entries instead
 * of removing them.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class DialogStringList : NotifyListBase
  {
    #region constructor

    internal DialogStringList()
    {
      // Include some default strings
      foreach( string dialogString in DefaultDialogStrings )
      {
        // need to use InternalAdd to allow addition of Default strings that are below 
        // their respective inner minimum lengths.
        this.InternalAdd( dialogString );
      }
    }

    internal DialogStringList( DialogStringList template )
      : base( template )
    {
    }

    #endregion

    public bool Contains( string value )
    {
      return this.ListContains( value );
    }

    /// <summary>
    /// The position found by ListIndexOf is returned as a DialogStrings value by a plain cast.
    /// </summary>
    public DialogStrings IndexOf( string value )
    {
      return (DialogStrings)this.ListIndexOf( value );
    }

    public string this[DialogStrings index]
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
    /// The size is fixed, so each of the entries is set to string.Empty instead of being removed,
    /// and Count does not change.
    /// </summary>
    public void Clear()
    {
      for( int i = 0; i < this.Count; i++ )
        this[(DialogStrings)i] = string.Empty;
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
        throw new ArgumentException( "Only string types can be added to a DialogStringList.", "value" );
      }
    }

    #endregion Overrided Methods
    #region constants

    /// <summary>
    /// The array order fixes the mapping: (DialogStrings)0 reads the first string, 1 the second,
    /// and 2 the third.
    /// </summary>
    private static readonly string[] DefaultDialogStrings = new string[] 
    {
      "Overall progress:",
      "The Xceed Zip Self-Extractor",
      "Current destination folder:"
    };

    #endregion

  } //class
} //namespace
