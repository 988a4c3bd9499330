using System;
using System.Collections;
using System.ComponentModel;

using Xceed.Compression;
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Collections
{
  /// <summary>
  /// ListBindable(false) tells designers not to offer this list as a data-binding source.
  /// </summary>
  [ListBindable( false )]
  public abstract class ListBase : IList, ICollection, IEnumerable
  {
    /// <summary>
    /// Reads items through ListGetItem, so reading Current before the first MoveNext (index -1) or
    /// after the end (index equal to Count) throws an out-of-range exception.
    /// </summary>
    private class Enumerator : IEnumerator
    {
      // Fields
      private ListBase m_listBase;
      private int m_currentIndex;
      private int m_version;

      // Methods
      internal Enumerator( ListBase list )
      {
        this.m_listBase = list;
        this.m_currentIndex = -1;
        // Any change made to the list after this version is captured makes MoveNext throw. Reset
        // does not refresh the captured version, so resetting after a change still fails.
        this.m_version = list.m_version;
      }

      // Properties
      public object Current
      {
        get
        {
          return this.m_listBase.ListGetItem( this.m_currentIndex );
        }
      }

      // Methods
      public bool MoveNext()
      {
        if( this.m_version != this.m_listBase.m_version )
          throw new InvalidOperationException( "Collection was modified; enumeration operation may not execute." );

        // Example with two items: the index goes -1 to 0 (true), then to 1 (true), then to 2
        // (false). After that it is clamped back to Count, so later calls keep returning false.
        this.m_currentIndex = checked( this.m_currentIndex + 1 );

        if( this.m_currentIndex < this.m_listBase.m_count )
          return true;

        this.m_currentIndex = this.m_listBase.m_count;
        return false;
      }

      public void Reset()
      {
        this.m_currentIndex = -1;
      }
    } 

    // Fields
    private object[] m_array;
    /// <summary>
    /// This is the number of used slots. m_array.Length is the capacity and can be larger; slots at
    /// or beyond this count are null.
    /// </summary>
    private int m_count;
    [NonSerialized]
    private int m_version;
    /// <summary>
    /// Capacity used at the first growth of an empty array, after which the capacity doubles.
    /// </summary>
    private const int DefaultCapacity = 0x10;

    // Methods
    protected ListBase()
    {
      this.m_array = new object[ 0 ];
    }

    protected ListBase( int initialCapacity )
    {
      this.m_array = new object[ initialCapacity ];
    }

    /// <summary>
    /// Copies exactly Count references, so the new list's capacity equals the source's count and
    /// both lists refer to the same element objects. The version starts from zero.
    /// </summary>
    protected ListBase( ListBase template )
      : this()
    {
      if( template == null )
        throw new ArgumentNullException( "template" );

      this.m_count = template.m_count;
      if( this.m_count != 0 )
      {
        this.m_array = new object[ this.m_count ];
        Array.Copy( template.m_array, 0, this.m_array, 0, this.m_count );
      }
      else
      {
        this.m_array = new object[ 0 ];
      }
    }

    /// <summary>
    /// The IList members are explicit so that derived classes can expose their own typed public
    /// methods. Each member only forwards to its protected List* counterpart.
    /// </summary>
    void IList.RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    void IList.Insert( int index, object value )
    {
      this.ListInsert( index, value );
    }

    void IList.Remove( object value )
    {
      this.ListRemove( value );
    }

    bool IList.Contains( object value )
    {
      return this.ListContains( value );
    }

    void IList.Clear()
    {
      this.ListClear();
    }


    int IList.IndexOf( object value )
    {
      return this.ListIndexOf( value );
    }

    int IList.Add( object value )
    {
      return this.ListAdd( value );
    }

    // Properties
    object IList.this[ int index ]
    {
      get
      {
        return this.ListGetItem( index );
      }
      set
      {
        this.ListSetItem( index, value );
      }
    }

    /// <summary>
    /// Overriding this or IsReadOnly to return true blocks add, insert, remove and clear through
    /// the List* methods. Setting an item is blocked only by IsReadOnly, because replacing an item
    /// keeps the size the same.
    /// </summary>
    public virtual bool IsFixedSize
    {
      get
      {
        return false;
      }
    }

    public virtual bool IsReadOnly
    {
      get
      {
        return false;
      }
    }

    protected void ListRemoveAt( int index )
    {
      if( ( this.IsReadOnly || this.IsFixedSize ) )
      {
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );
      }
      this.InternalRemoveAt( index );
    }

    protected void ListInsert( int index, object value )
    {
      if( ( this.IsReadOnly || this.IsFixedSize ) )
      {
        throw new NotSupportedException( "Cannot insert an item in a ReadOnly or FixedSize list." );
      }
      this.InternalInsert( index, value );
    }

    protected void ListRemove( object value )
    {
      if( ( this.IsReadOnly || this.IsFixedSize ) )
      {
        throw new NotSupportedException( "Cannot remove an item from a ReadOnly or FixedSize list." );
      }
      this.InternalRemove( value );
    }

    protected bool ListContains( object value )
    {
      // The search is limited to the first m_count slots, so spare capacity never produces a
      // match.
      return ( Array.IndexOf( this.m_array, value, 0, this.m_count ) != -1 );
    }

    protected void ListClear()
    {
      if( ( this.IsReadOnly || this.IsFixedSize ) )
      {
        throw new NotSupportedException( "Cannot clear a ReadOnly or FixedSize list." );
      }
      this.InternalClear();
    }


    protected int ListIndexOf( object value )
    {
      return Array.IndexOf( this.m_array, value, 0, this.m_count );
    }

    protected int ListAdd( object value )
    {
      if( ( this.IsReadOnly || this.IsFixedSize ) )
      {
        throw new NotSupportedException( "Cannot add an item to a ReadOnly or FixedSize list." );
      }
      return this.InternalAdd( value );
    }

    protected object ListGetItem( int index )
    {
      // The bound is Count, not the array capacity.
      if( ( ( index < 0 ) || ( index >= this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }

      return this.m_array[ index ];
    }

    protected void ListSetItem( int index, object value )
    {
      if( this.IsReadOnly )
      {
        throw new NotSupportedException( "Cannot set the value of an item contained in a ReadOnly list." );
      }
      this.InternalSetItem( index, value );
    }

    // Properties
    protected Array Array
    {
      get
      {
        return this.m_array;
      }
    }

    /// <summary>
    /// Appends without OnValidate, hooks or read-only checks, so null is accepted here. Growth goes
    /// through EnsureCapacity only when the array is full.
    /// </summary>
    protected int ArrayAdd( object value )
    {
      int index = this.m_count;
      if( this.m_count == this.m_array.Length )
      {
        this.EnsureCapacity( checked( this.m_count + 1 ) );
      }
      this.m_array[ index ] = value;
      this.m_count = checked( this.m_count + 1 );
      this.m_version++;
      return index;
    }

    protected void ArrayInsert( int index, object value )
    {
      if( ( ( index < 0 ) || ( index > this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." );
      }
      if( ( this.m_count == this.m_array.Length ) )
      {
        this.EnsureCapacity( checked( this.m_count + 1 ) );
      }
      // Example: for [a,b,c], inserting x at 1 shifts b and c one slot right, giving [a,x,b,c].
      if( ( index < this.m_count ) )
      {
        checked
        {
          Array.Copy( this.m_array, index, this.m_array, ( index + 1 ), ( this.m_count - index ) );
        }
      }
      this.m_array[ index ] = value;
      this.m_count = checked( this.m_count + 1 );
      this.m_version++;
    }

    protected void ArrayRemoveAt( int index )
    {
      if( ( ( index < 0 ) || ( index >= this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }
      this.m_count = checked( this.m_count - 1 );
      if( ( index < this.m_count ) )
      {
        checked
        {
          Array.Copy( this.m_array, ( index + 1 ), this.m_array, index, ( this.m_count - index ) );
        }
      }
      // Clears the vacated last slot so the array no longer holds a reference to the removed item.
      this.m_array[ this.m_count ] = null;
      this.m_version++;
    }

    protected void ArrayClear()
    {
      // Drops the capacity to zero as well as the count.
      this.m_array = new object[ 0 ];
      this.m_count = 0;
      this.m_version++;
    }

    /// <summary>
    /// The capacity becomes exactly the length of objects, and no hooks or validation run.
    /// </summary>
    protected void ArrayInit( object[] objects )
    {
      this.m_count = objects.Length;
      this.m_array = new object[ this.m_count ];
      objects.CopyTo( this.m_array, 0 );
      this.m_version++;
    }

    /// <summary>
    /// Moves an existing child to newIndex, clamped to the range 0 to Count-1, by shifting the
    /// items between the two positions. Example: in [a,b,c,d], moving d to 1 gives [a,d,b,c], and
    /// moving a to 2 gives [b,c,a,d]. Returns false when the clamped index equals the current one.
    /// No hooks run.
    /// </summary>
    internal bool ArraySetChildIndex( object child, int newIndex )
    {
      if( child == null )
        throw new ArgumentNullException( "child" );

      int index = this.ListIndexOf( child );

      if( index == -1 )
        throw new ArgumentException( "The specified child does not exist in this collection.", "child" );

      if( newIndex < 0 )
        newIndex = 0;

      if( newIndex >= this.m_count )
        newIndex = checked( this.m_count - 1 );

      if( newIndex == index )
        return false;

      if( newIndex < index )
      {
        checked
        {
          Array.Copy( this.m_array, newIndex, this.m_array, ( newIndex + 1 ), ( index - newIndex ) );
        }
      }
      else
      {
        checked
        {
          Array.Copy( this.m_array, ( index + 1 ), this.m_array, index, ( newIndex - index ) );
        }
      }

      this.m_array[ newIndex ] = child;

      this.m_version++;

      return true;
    }

    protected internal int InternalAdd( object value )
    {
      this.OnValidate( value );
      bool cancel = false;
      int index = this.m_count;
      // OnInsert receives Count as the proposed index, may change it, and may cancel. A cancelled
      // add returns -1.
      this.OnInsert( ref index, value, ref cancel );

      if( !cancel )
      {
        if( ( this.m_count == this.m_array.Length ) )
        {
          this.EnsureCapacity( checked( this.m_count + 1 ) );
        }
        this.m_array[ index ] = value;
        this.m_count = checked( this.m_count + 1 );
        this.m_version++;
        try
        {
          // If OnInsertComplete throws, the count is restored, the last slot is cleared, the
          // version is bumped again and the exception is rethrown.
          this.OnInsertComplete( index, value );
        }
        catch
        {
          this.m_count = checked( this.m_count - 1 );
          this.m_array[ this.m_count ] = null;
          this.m_version++;
          throw;
        }

        return index;
      }

      return -1;
    }

    protected internal void InternalInsert( int index, object value )
    {
      // The index is checked before OnInsert runs, so an index changed by OnInsert is not checked
      // again.
      if( ( ( index < 0 ) || ( index > this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than or equal to Count." );
      }
      this.OnValidate( value );
      bool cancel = false;
      this.OnInsert( ref index, value, ref cancel );

      if( !cancel )
      {
        if( ( this.m_count == this.m_array.Length ) )
        {
          this.EnsureCapacity( checked( this.m_count + 1 ) );
        }
        if( ( index < this.m_count ) )
        {
          checked
          {
            Array.Copy( this.m_array, index, this.m_array, ( index + 1 ), ( this.m_count - index ) );
          }
        }
        this.m_array[ index ] = value;
        this.m_count = checked( this.m_count + 1 );
        this.m_version++;
        try
        {
          // If the hook throws, the rollback shifts the items back left, for example [a,x,b,c]
          // returns to [a,b,c], and the exception is then rethrown.
          this.OnInsertComplete( index, value );
        }
        catch
        {
          this.m_count = checked( this.m_count - 1 );
          if( ( index < this.m_count ) )
          {
            checked
            {
              Array.Copy( this.m_array, ( index + 1 ), this.m_array, index, ( this.m_count - index ) );
            }
          }
          this.m_array[ this.m_count ] = null;
          this.m_version++;
          throw;
        }
      }
    }

    protected internal void InternalRemoveAt( int index )
    {
      if( ( ( index < 0 ) || ( index >= this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }
      object removalObject = this.m_array[ index ];
      bool cancel = false;
      // OnRemove can cancel the removal. OnRemoveComplete has no rollback, so an exception from it
      // leaves the item removed.
      this.OnRemove( index, removalObject, ref cancel );

      if( !cancel )
      {
        this.m_count = checked( this.m_count - 1 );
        if( ( index < this.m_count ) )
        {
          checked
          {
            Array.Copy( this.m_array, ( index + 1 ), this.m_array, index, ( this.m_count - index ) );
          }
        }
        this.m_array[ this.m_count ] = null;
        this.m_version++;
        this.OnRemoveComplete( index, removalObject );
      }
    }

    protected internal void InternalRemove( object value )
    {
      // The value is validated first, so with the default OnValidate, removing null throws. A
      // value that is not in the list is ignored.
      this.OnValidate( value );
      int index = this.ListIndexOf( value );
      if( ( index != -1 ) )
      {
        this.InternalRemoveAt( index );
      }
    }

    protected internal void InternalClear()
    {
      bool cancel = false;
      // Clearing calls only OnClear and OnClearComplete; OnRemove does not run for each item. The
      // capacity drops to zero.
      this.OnClear( ref cancel );
      if( !cancel )
      {
        this.m_array = new object[ 0 ];
        this.m_count = 0;
        this.m_version++;
        this.OnClearComplete();
      }
    }

    protected internal void InternalSetItem( int index, object value )
    {
      if( ( ( index < 0 ) || ( index >= this.m_count ) ) )
      {
        ThrowException.ThrowArgumentOutOfRangeException( "index", index, "The index must be greater than or equal to 0 and less than Count." );
      }
      this.OnValidate( value );
      object oldValue = this.m_array[ index ];
      bool cancel = false;
      this.OnSet( index, oldValue, value, ref cancel );

      if( !cancel )
      {
        this.m_array[ index ] = value;
        this.m_version++;
        try
        {
          this.OnSetComplete( index, oldValue, value );
        }
        catch
        {
          // Restores the old value if the completion hook throws. The version stays incremented.
          this.m_array[ index ] = oldValue;
          throw;
        }
      }
    }

    public void CopyTo( Array array, int startIndex )
    {
      // Room is measured as upper bound + 1 - startIndex. Example: a 10-slot array with startIndex
      // 7 has room for 3, so a list of 4 items is rejected.
      if( this.m_count > ( checked( ( array.GetUpperBound( 0 ) + 1 ) - startIndex ) ) )
      {
        throw new ArgumentException( "Destination array is not long enough." );
      }
      Array.Copy( this.m_array, 0, array, startIndex, this.m_count );
    }

    // Properties
    public bool IsSynchronized
    {
      get
      {
        // Reports the backing array's flag, which is false for plain arrays.
        return this.m_array.IsSynchronized;
      }
    }

    public int Count
    {
      get
      {
        return this.m_count;
      }
    }

    public object SyncRoot
    {
      get
      {
        // Callers that lock for thread safety lock on the list itself.
        return this;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new Enumerator( this );
    }

    /// <summary>
    /// Grows the array to 16 slots when it is empty, and otherwise doubles it, but never to less
    /// than min. Examples: 16 slots with min 17 grow to 32; 0 slots with min 20 grow to 20. Growing
    /// does not change the version.
    /// </summary>
    protected void EnsureCapacity( int min )
    {
      int length = this.m_array.Length;
      if( ( length >= min ) )
      {
        return;
      }
      int newCapacity = ( ( length == 0 ) ? DefaultCapacity : ( length * 2 ) );
      if( ( newCapacity < min ) )
      {
        newCapacity = min;
      }
      object[] destinationArray = new object[ newCapacity ];
      Array.Copy( this.m_array, 0, destinationArray, 0, length );
      this.m_array = destinationArray;
    }

    // Methods
    protected virtual void OnInsert( ref int index, object value, ref bool cancel )
    {
    }

    protected virtual void OnInsertComplete( int index, object value )
    {
    }

    protected virtual void OnRemove( int index, object value, ref bool cancel )
    {
    }

    protected virtual void OnRemoveComplete( int index, object value )
    {
    }

    protected virtual void OnClear( ref bool cancel )
    {
    }

    protected virtual void OnClearComplete()
    {
    }

    protected virtual void OnSet( int index, object oldValue, object newValue, ref bool cancel )
    {
    }

    protected virtual void OnSetComplete( int index, object oldValue, object newValue )
    {
    }

    /// <summary>
    /// By default null is rejected. An override replaces this check rather than adding to it.
    /// </summary>
    protected virtual void OnValidate( object value )
    {
      if( value == null )
        throw new ArgumentNullException( "value" );
    }
  }

  /// <summary>
  /// Pools instances of T in a FIFO queue guarded by m_lock. AcquireObject reuses a pooled
  /// instance, or creates a new one through CreateObject when the pool is empty. ReleaseObject
  /// returns an instance to the pool.
  /// </summary>
  internal abstract class ObjectCache<T> : System.IDisposable where T : class
  {
    #region Constructor / Destructor

    public ObjectCache()
    {
      m_lock = new object();
    }

    /// <summary>
    /// The finalizer path disposes nothing, so pooled objects are left to their own finalizers.
    /// </summary>
    ~ObjectCache()
    {
      this.Dispose( false );
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
      this.Dispose( true );
      System.GC.SuppressFinalize( this );
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// An explicit dispose disposes every pooled object that ToIDisposable maps to IDisposable,
    /// then empties the queue. Objects that are currently acquired are not tracked, so they are not
    /// disposed.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      if( explicitDispose )
      {
        lock( m_lock )
        {
          foreach( T obj in m_objects )
          {
            IDisposable disposable = this.ToIDisposable( obj );

            if( disposable != null )
              disposable.Dispose();
          }

          m_objects.Clear();
        }
      }
    }

    #endregion

    #region Public Methods

    public T AcquireObject()
    {
      T obj = null;

      lock( m_lock )
      {
        if( m_objects.Count > 0 )
          obj = m_objects.Dequeue();
      }

      if( obj != null )
      {
        // ResetObject runs outside the lock and only on reused objects; new objects come from
        // CreateObject untouched.
        this.ResetObject( obj );
      }
      else
      {
        obj = this.CreateObject();
      }

      return obj;
    }

    /// <summary>
    /// Null is ignored, and duplicates are not detected. Each acquired object must be released at
    /// most once, because a second release queues it twice and two callers could then receive the
    /// same instance.
    /// </summary>
    public void ReleaseObject( T obj )
    {
      if( obj != null )
      {
        lock( m_lock )
        {
          m_objects.Enqueue( obj );
        }
      }
    }

    #endregion

    #region Protected Methods

    protected abstract T CreateObject();

    protected virtual void ResetObject( T obj )
    {
    }

    protected virtual IDisposable ToIDisposable( T obj )
    {
      return obj as IDisposable;
    }

    #endregion

    #region Private Members

    private System.Collections.Generic.Queue<T> m_objects = new System.Collections.Generic.Queue<T>();
    private object m_lock = new object();

    #endregion
  }

  /// <summary>
  /// Creates pooled objects with T's parameterless constructor.
  /// </summary>
  internal class GenericObjectCache<T> : ObjectCache<T>
    where T : class, new()
  {
    protected override T CreateObject()
    {
      return new T();
    }
  }
}
