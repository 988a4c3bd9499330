using System;
using System.Collections.Generic;

namespace Xceed.Utils.Threading
{

  /// <summary>
  /// Wraps List&lt;T&gt; with a UInt32 count and stack-style Back and DeleteBack methods, both of
  /// which throw on an empty list.
  /// </summary>
  internal class CRecordVector<T>
  {
      public CRecordVector()
    {
			m_list = new List<T>();
		}

    public void ClearAndFree()
    {
      m_list.Clear();
    }

    public UInt32 Size()
    {
      return (UInt32)m_list.Count;
    }

    public void Add(T item)
    {
      m_list.Add(item);
    }

    public T Back()
    {
      return m_list[m_list.Count - 1];
    }

    public void DeleteBack()
    {
      m_list.RemoveAt(m_list.Count - 1);
    }

    public T this[int index]
    {
      get
      {
        return m_list[index];
      }

      set
      {
        m_list[index] = value;
      }
    }

    public T this[UInt32 index]
    {
      get
      {
        // An index above Int32.MaxValue becomes negative here, and the list throws
        // ArgumentOutOfRangeException.
        return m_list[unchecked((int)index)];
      }

      set
      {
        m_list[unchecked((int)index)] = value;
      }
    }

    List<T> m_list;
	}
}
