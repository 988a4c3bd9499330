/*
 * Keeps one editable caption for each Buttons value in a fixed-size list. The constructor seeds
 * the thirteen default captions in order, so the caption at position i belongs to (Buttons)i.
 * Every lookup and write casts between Buttons and int and goes through the NotifyListBase List*
 * helpers. OnValidate rejects any value that is not a string.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ButtonCaptionList : NotifyListBase
  {
    #region constructor

    /// <summary>
    /// The defaults are added in array order through InternalAdd, so the array order is what ties
    /// each caption to its Buttons value.
    /// </summary>
    internal ButtonCaptionList()
    {
      // Include buttons captions values 
      foreach( string caption in DefaultButtonCaptions )
        this.InternalAdd( caption );
    }

    internal ButtonCaptionList( ButtonCaptionList template )
      : base( template )
    {
    }

    #endregion

    public bool Contains( string value )
    {
      return this.ListContains( value );
    }

    public Buttons IndexOf( string value )
    {
      return (Buttons)this.ListIndexOf( value );
    }

    public string this[Buttons index]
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
    /// The list has a fixed size, so clearing sets each caption to string.Empty rather than
    /// removing entries, and Count stays at its seeded value.
    /// </summary>
    public void Clear()
    {
      for( int i = 0; i < this.Count; i++ )
        this[(Buttons)i] = string.Empty;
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
        throw new ArgumentException( "Only string types can be added to a ButtonCaptionList.", "value" );
      }
    }

    #endregion Overrided Methods
    #region constants

    /// <summary>
    /// The order must match the Buttons numbering: the first entry is read as (Buttons)0, and so
    /// on.
    /// </summary>
    private static readonly string[] DefaultButtonCaptions = new string[] 
    {
      "&Ok",
      "&Cancel",
      "&Abort",
      "&Skip",
      "Al&ways skip",
      "&Yes",
      "&No",
      "A&ll",
      "N&one",
      "&Continue",
      "&Exit",
      "&Agree",
      "&Refuse",
    };

    #endregion

  } //class
} //namespace
