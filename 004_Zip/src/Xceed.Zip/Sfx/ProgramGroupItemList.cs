/*
 * Keeps an ordered, growable list of ProgramGroupItem objects, forwarding typed calls to the
 * ListBase helpers. Because ProgramGroupItem implements INotifyChanges, NotifyListBase subscribes
 * to each inserted item's Changed event and unsubscribes on removal, so editing an item's
 * Description or FileToOpen surfaces as a Changed event on this list, which ProgramGroup in turn
 * relays to its own listeners.
 */
namespace Xceed.Zip.Sfx
{
  using Xceed.Utils.Collections;

  // easy to use array of ProgramGroupItems
  public class ProgramGroupItemList : NotifyListBase
  {
    internal ProgramGroupItemList()
    {
    }

    internal ProgramGroupItemList( ProgramGroupItemList template )
      : base( template )
    {
    }

    // -- COLLECTION METHODS

    public bool Contains( ProgramGroupItem value )
    {
      return this.ListContains( value );
    }

    public int IndexOf( ProgramGroupItem value )
    {
      return this.ListIndexOf( value );
    }

    public new ProgramGroupItem this[ int index ]
    {
      get
      {
        return ( ProgramGroupItem )this.ListGetItem( index );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, ProgramGroupItem value )
    {
      this.ListInsert( index, value );
    }

    public void Remove( ProgramGroupItem value )
    {
      this.ListRemove( value );
    }

    public void Clear()
    {
      this.ListClear();
    }

    public int Add( ProgramGroupItem value )
    {
      return this.ListAdd( value );
    }

    /// <summary>
    /// Builds the item from the two strings; the ProgramGroupItem constructor does no checks, so
    /// null or empty text is stored as given.
    /// </summary>
    public int Add( string description, string fileToOpen )
    {
      return this.ListAdd( new ProgramGroupItem( description, fileToOpen ) );
    }

    public void AddRange( ProgramGroupItem[] values )
    {
      foreach ( ProgramGroupItem value in values )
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

    /// <summary>
    /// After the base check, throws ArgumentException for anything that is not a ProgramGroupItem,
    /// null included.
    /// </summary>
    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if ( !( value is ProgramGroupItem ) )
        throw new System.ArgumentException( "Only ProgramGroupItem types can be added to a ProgramGroupItemList.", "value" );
    }
  }
}
