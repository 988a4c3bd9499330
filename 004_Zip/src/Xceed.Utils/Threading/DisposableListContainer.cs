using System;
using System.Collections.Generic;

namespace Xceed.Utils.Threading
{
  /// <summary>
  /// Owns a list of disposables and disposes each one, in list order, when it is disposed itself.
  /// Afterwards List returns null and further Dispose calls do nothing.
  /// </summary>
  internal class DisposableListContainer<T> : IDisposable where T : IDisposable
  {
    public DisposableListContainer()
    {
      m_list = new List<T>();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (m_list != null)
      {
        if (disposing)
        {
          foreach (T o in m_list)
          {
            o.Dispose();
          }
          m_list.Clear();
        }

        m_list = null;
      }
    }

    public IList<T> List
    {
      get
      {
        return m_list;
      }
    }

    private List<T> m_list;
  }
}
