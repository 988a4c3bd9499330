/*
 * Keeps a StorageItemHandler's StorageHandler referenced while the token lives: the constructor
 * adds a reference and only the first Dispose releases it. Dispose and ItemHandler both lock on
 * the item handler, so ItemHandler throws ObjectDisposedException after disposal.
 */
using System;

namespace Xceed.Utils.Storage
{
  internal class StorageItemHandlerToken<ItemHandlerType> : IDisposable
    where ItemHandlerType : StorageItemHandler
  {
    public StorageItemHandlerToken( ItemHandlerType itemHandler )
    {
      if( itemHandler == null )
        throw new ArgumentNullException( "itemHandler" );

      m_itemHandler = itemHandler;
      m_itemHandler.Handler.AddReference();
    }

    #region ItemHandler Property

    public ItemHandlerType ItemHandler
    {
      get
      {
        lock( m_itemHandler )
        {
          if( m_disposed )
            throw new ObjectDisposedException( "StorageItemHandlerToken" );

          return m_itemHandler;
        }
      }
    }

    #endregion ItemHandler Property

    void IDisposable.Dispose()
    {
      lock( m_itemHandler )
      {
        if( m_disposed == false )
        {
          m_disposed = true;
          m_itemHandler.Handler.ReleaseReference();
        }
      }
    }

    private ItemHandlerType m_itemHandler;
    private bool m_disposed;
  }
}
