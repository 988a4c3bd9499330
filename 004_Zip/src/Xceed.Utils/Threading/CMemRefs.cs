using System;
using System.Collections.Generic;

namespace Xceed.Utils.Threading
{
  /// <summary>
  /// Owns a list of CMemBlocks2 tied to one block manager. Disposing it returns every list's blocks
  /// to the manager and then drops both references, so a second Dispose does nothing.
  /// </summary>
  internal class CMemRefs : IDisposable
  {
    public CMemRefs( CMemBlockManagerMt manager )
    {
      m_manager = manager;
      m_refs = new List<CMemBlocks2>();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (m_manager != null)
      {
        if (disposing)
        {
          foreach (CMemBlocks2 o in m_refs)
          {
            // FreeOpt also empties each block list.
            o.FreeOpt(m_manager);
          }
          m_refs.Clear();
        }

        m_manager = null;
        m_refs = null;
      }
    }

    public CMemBlockManagerMt Manager
    {
      get
      {
        return m_manager;
      }
    }

    public IList<CMemBlocks2> Refs
    {
      get
      {
        return m_refs;
      }
    }

    private CMemBlockManagerMt m_manager;
    List<CMemBlocks2> m_refs;
  }
}
