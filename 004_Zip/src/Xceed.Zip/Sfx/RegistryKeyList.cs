/*
 * Keeps an ordered, growable list of RegistryKey objects behind typed methods that forward to the
 * ListBase helpers, with NotifyListBase relaying each stored key's Changed event, so editing
 * KeyName, ValueName or Value on a key in the list raises Changed on the list.
 */
namespace Xceed.Zip.Sfx
{
  using Xceed.Utils.Collections;

  // easy to use array of RegistryKey 
  public class RegistryKeyList : NotifyListBase
  {
    internal RegistryKeyList()
    {
    }

    internal RegistryKeyList( RegistryKeyList template )
      : base( template )
    {
    }

    // -- COLLECTION METHODS

    public bool Contains( RegistryKey value )
    {
      return this.ListContains( value );
    }

    public int IndexOf( RegistryKey value )
    {
      return this.ListIndexOf( value );
    }

    public new RegistryKey this[ int index ]
    {
      get
      {
        return ( RegistryKey )this.ListGetItem( index );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, RegistryKey value )
    {
      this.ListInsert( index, value );
    }

    public void Remove( RegistryKey value )
    {
      this.ListRemove( value );
    }

    public void Clear()
    {
      this.ListClear();
    }

    public int Add( RegistryKey value )
    {
      return this.ListAdd( value );
    }

    /// <summary>
    /// The RegistryKey constructor validates first: a null or empty keyName or a null value throws
    /// before anything reaches the list. A null valueName becomes an empty string, and a value that
    /// is not a string, int or byte[] is stored as its ToString() text, so passing 5L stores "5".
    /// </summary>
    public int Add( string keyName, string valueName, object value )
    {
      return this.ListAdd( new RegistryKey( keyName, valueName, value ) );
    }

    public void AddRange( RegistryKey[] values )
    {
      foreach ( RegistryKey value in values )
      {
        this.Add( value );
      }
    }

    // FIXED SIZE:
    public override bool IsFixedSize
    {
      get
      {
        return false;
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

      if ( !( value is RegistryKey ) )
        throw new System.ArgumentException( "Only RegistryKey types can be added to a RegistryKeyList.", "value" );
    }
  }
}
