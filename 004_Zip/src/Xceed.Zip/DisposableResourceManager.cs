using System;

namespace Xceed.Zip
{
  /// <summary>
  /// The DisposableResourceManager class is used to control the lifetime of 
  /// disposable resources with a shared ownership.
  /// The first owner owns the responsibility of disposing the resource.
  /// </summary>
  internal class DisposableResourceManager : IDisposable
  {
    /// <summary>
    /// Initializes a new DisposableResourceManager instance with its a default capacity.
    /// </summary>
    public DisposableResourceManager()
    {
      m_lock = new object();
      m_map = new System.Collections.Generic.Dictionary<int, IDisposable>();
    }

    ~DisposableResourceManager()
    {
      // Only the map reference is dropped here; the registered resources are not disposed, since
      // during finalization they may already have been finalized.
      this.Dispose( false );
    }

    public void Dispose()
    {
      this.Dispose( true );
      // The finalizer has nothing left to do after an explicit dispose.
      System.GC.SuppressFinalize( this );
    }

    /// <summary>
    /// Releases resources held by an instance of this object.
    /// </summary>
    protected virtual void Dispose( bool explicitDispose )
    {
      // A null map marks this object as disposed, so a second Dispose call does nothing.
      if( m_map != null )
      {
        if( explicitDispose == true )
        {
          this.Reset();
        }
        m_map = null;
      }
    }

    /// <summary>
    /// Disposes and removes each and every resource registered with this object.
    /// </summary>
    public void Reset()
    {
      lock( m_lock )
      {
        foreach( IDisposable disposable in m_map.Values )
        {
          disposable.Dispose();
        }
        m_map.Clear();
      }
    }

    /// <summary>
    /// Thread-safe access to a resource based on an integer key.
    /// </summary>
    public IDisposable GetResource( int key )
    {
      IDisposable result = null;

      lock( m_lock )
      {
        m_map.TryGetValue( key, out result );
      }

      return result;
    }

    /// <summary>
    /// Thread-safe access to a resource based on an integer key.
    /// </summary>
    public void SetResource( int key, IDisposable resource )
    {
      lock( m_lock )
      {
        // Replacing an existing key does not dispose the resource previously stored under it.
        m_map[ key ] = resource;
      }
    }

    /// <summary>
    /// Thread-safe accessor to a resource based on an integer key.
    /// Automatically create the object instance if no object could be found.
    /// </summary>
    public T ObtainResource<T>( int key ) where T : IDisposable, new()
    {
      T result = default( T );

      lock( m_lock )
      {
        // GetResource takes the same lock again, which is allowed because C# locks are reentrant.
        // Holding the lock across the lookup and the insert keeps two threads from each creating
        // an instance for the same key. The cast throws if the key holds a resource of another
        // type.
        result = (T)( this.GetResource( key ) );

        if( result == null )
        {
          result = new T();
          this.SetResource( key, result );
        }
      }

      return result;
    }

    // Variables
    private System.Collections.Generic.IDictionary<int, IDisposable> m_map;
    // Note: GetResource may be called while in a loop, and because it is not expensive, a full Mutex object is overkill
    //  so the simple lock was put here instead.
    private Object m_lock;

  }
}
