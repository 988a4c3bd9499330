/*
 * Keeps an ordered, growable list of FileCopy objects: typed methods forward to the ListBase
 * helpers, and NotifyListBase, which this class extends, raises Changed on inserts, removals, sets
 * and clears. OnValidate is the one place that restricts contents, rejecting any value that is not
 * a FileCopy.
 */
namespace Xceed.Zip.Sfx
{
  using Xceed.Utils.Collections;

  // easy to use array of FileCopy objects
  public class FileCopyList : NotifyListBase
  {
    internal FileCopyList()
    {
    }

    /// <summary>
    /// What gets copied from the template is left to the base copy constructor.
    /// </summary>
    internal FileCopyList( FileCopyList template )
      : base( template )
    {
    }

    // -- COLLECTION METHODS

    public bool Contains( FileCopy value )
    {
      return this.ListContains( value );
    }

    public int IndexOf( FileCopy value )
    {
      return this.ListIndexOf( value );
    }

    /// <summary>
    /// Read-only typed indexer that hides the base one; it casts whatever ListGetItem returns.
    /// </summary>
    public new FileCopy this[ int index ]
    {
      get
      {
        return ( FileCopy )this.ListGetItem( index );
      }
    }

    public void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    public void Insert( int index, FileCopy value )
    {
      this.ListInsert( index, value );
    }

    public void Remove( FileCopy value )
    {
      this.ListRemove( value );
    }

    public void Clear()
    {
      this.ListClear();
    }

    public int Add( FileCopy value )
    {
      return this.ListAdd( value );
    }

    public int Add( string sourceFileName, string destinationFileName )
    {
      return this.ListAdd( new FileCopy( sourceFileName, destinationFileName ) );
    }

    /// <summary>
    /// Adds one item at a time, so if an element fails validation the ones before it stay in the
    /// list; a null array throws NullReferenceException at the foreach.
    /// </summary>
    public void AddRange( FileCopy[] values )
    {
      foreach ( FileCopy value in values )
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

      if ( !( value is FileCopy ) )
        throw new System.ArgumentException( "Only FileCopy types can be added to a FileCopyList.", "value" );
    }
  }
}
