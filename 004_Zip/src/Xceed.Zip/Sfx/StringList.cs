/*
 * Holds strings that each contain no line break: Add splits text into lines, while Contains,
 * IndexOf, Insert, Remove and the indexer setter reject a value holding CR or LF. Lists built from
 * a string or an array are marked fixed-size, and Clear on such a list blanks each entry instead
 * of removing it.
 */
using Xceed.Utils.Collections;

namespace Xceed.Zip.Sfx
{
  using System.IO;

  public class StringList : NotifyListBase
  {
    internal StringList()
    {
    }

    /// <summary>
    /// Lines are added before m_fixedSize is set, so the list is still growable while it is being
    /// filled.
    /// </summary>
    internal StringList( string value )
    {
      // parse into string[]:
      this.Add( value );
      m_fixedSize = true;
    }

    /// <summary>
    /// Each element may add several entries: {"a\r\nb", "c"} gives "a", "b", "c".
    /// </summary>
    internal StringList( string[] fixedContents )
    {
      this.AddRange( fixedContents );
      m_fixedSize = true;
    }

    internal StringList( StringList template )
      : base( template )
    {
    }

    // -- COLLECTION METHODS

    public bool Contains( string value )
    {
      // A null value passes this check and goes on to ListContains.
      if ( value != null && value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
        throw new System.ArgumentException( "The value cannot contain a line feed or carriage return." );

      return this.ListContains( value );
    }

    public int IndexOf( string value )
    {
      if ( value != null && value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
        throw new System.ArgumentException( "The value cannot contain a line feed or carriage return." );

      return this.ListIndexOf( value );
    }

    public new string this[ int index ]
    {
      get
      {
        return ( string )this.ListGetItem( index );
      }
      set
      {
        if ( value != null && value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
          throw new System.ArgumentException( "The value cannot contain a line feed or carriage return." );

        this.ListSetItem( index, value );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, string value )
    {
      if ( value != null && value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
        throw new System.ArgumentException( "The value cannot contain a line feed or carriage return." );

      this.ListInsert( index, value );
    }

    public void Remove( string value )
    {
      if ( value != null && value.IndexOfAny( new char[] { '\r', '\n' } ) != -1 )
        throw new System.ArgumentException( "The value cannot contain a line feed or carriage return." );

      this.ListRemove( value );
    }

    public void Clear()
    {
      // A fixed-size list keeps its Count, so a three-entry list ends as three empty strings.
      if ( this.IsFixedSize )
      {
        for ( int i = 0; i < this.Count; i++ )
        {
          this[ i ] = string.Empty;
        }
      }
      else
      {
        this.ListClear();
      }
    }

    /// <summary>
    /// StringReader.ReadLine splits on CRLF, LF or a lone CR and drops a trailing break, so
    /// "x\ny\n" adds "x" and "y" and returns the index of "x". An empty string adds nothing and
    /// returns -1; a null value throws ArgumentNullException from the StringReader constructor.
    /// </summary>
    public int Add( string value )
    {
      int result = -1;

      // when parsing strings, try to split on
      // CRLF or LF
      using ( StringReader reader = new StringReader( value ) )
      {
        string curLine = null;

        while ( ( curLine = reader.ReadLine() ) != null )
        {
          int curAdd = this.ListAdd( curLine );

          if ( result == -1 )
            result = curAdd;
        }
      }

      return result;
    }

    public void AddRange( string[] values )
    {
      foreach ( string value in values )
      {
        this.Add( value );
      }
    }

    // FIXED SIZE:
    private bool m_fixedSize;

    public override bool IsFixedSize
    {
      get
      {
        // Set only by the string and string[] constructors; lists made by the other constructors
        // report false.
        return m_fixedSize;
      }
    }

    // READONLY:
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

      // A null value fails this type test as well.
      if ( !( value is string ) )
        throw new System.ArgumentException( "Only string types can be added to a StringList.", "value" );
    }
  }
}
