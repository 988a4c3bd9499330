/*
 * Event data for the notifying stream. NotifyStreamArgs carries a settable user-data object, and
 * DataNotifyStreamArgs adds a view of a buffer range that the stream sets just before calling a
 * handler and resets just after.
 */
using System;

namespace Xceed.Utils.Streams
{
  internal class NotifyStreamArgs : EventArgs
  {
    #region Private variables declaration

    private object m_userData;

    #endregion

    public NotifyStreamArgs( object userData )
    {
      m_userData = userData;
    }

    #region Public properties implementation

    public object UserData
    {
      get
      {
        return m_userData;
      }
      set
      {
        m_userData = value;
      }
    }

    #endregion
  }

  internal class DataNotifyStreamArgs : NotifyStreamArgs
  {
    public DataNotifyStreamArgs( object userData )
      : base( userData )
    {
    }

    #region Private variables declaration

    private byte[] m_buffer;
    private int m_offset;
    private int m_count;

    #endregion

    #region Public properties implementation

    public byte[] Buffer
    {
      get
      {
        return m_buffer;
      }
    }

    public int Offset
    {
      get
      {
        return m_offset;
      }
    }

    public int Count
    {
      get
      {
        return m_count;
      }
    }

    #endregion

    #region Private methods implementation
    /// <summary>
    /// Stores a reference to the caller's array, not a copy, so the view is only valid while the
    /// handler runs.
    /// </summary>
    internal void SetBuffer( byte[] buffer, int offset, int count )
    {
      m_buffer = buffer;
      m_offset = offset;
      m_count = count;
    }
    internal void ResetBuffer()
    {
      m_buffer = null;
      m_offset = 0;
      m_count = 0;
    }

    #endregion
  }
}
