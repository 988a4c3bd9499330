/*
 * Runs a background thread that waits for CompressEvent, stops if asked, or else processes Item
 * and stores its exception before setting CompressionCompletedEvent. CreateEvents must come before
 * CreateThread, and Item must be set before CompressEvent is set. Dispose sets the exit flag,
 * stops OutStreamSpec so a blocked write is released, wakes the thread and joins it before closing
 * the events.
 */
using System;
using System.IO;
using System.Threading;
using Xceed.FileSystem.Threading;

namespace Xceed.Utils.Threading
{
  // One worker thread of the MultiThreadManager: it processes the item it is given each time
  // CompressEvent is set, into OutStreamSpec, then sets CompressionCompletedEvent.
  internal class CThreadInfo : IDisposable
  {
    public void CreateEvents()
    {
      this.CompressEvent = new AutoResetEvent( false );
      this.CompressionCompletedEvent = new AutoResetEvent( false );
    }

    public void CreateThread()
    {
      m_thread = new Thread( this.WaitAndCode );
      m_thread.IsBackground = true;
      m_thread.Start();
    }

    public void Dispose()
    {
      // Nothing happens for a thread never started or already disposed.
      if( m_thread == null )
        return;

      m_exitThread = true;

      if( this.OutStreamSpec != null )
        this.OutStreamSpec.StopWriting();

      this.CompressEvent.Set();
      m_thread.Join();
      m_thread = null;

      this.CompressEvent.Close();
      this.CompressionCompletedEvent.Close();
    }

    private void WaitAndCode()
    {
      while( true )
      {
        this.CompressEvent.WaitOne();

        if( m_exitThread )
          return;

        Exception exception;
        // Failures come back through the out parameter and are kept on the item for whoever waits
        // on CompressionCompletedEvent.
        this.Item.Process( out exception );
        this.Item.Exception = exception;

        this.CompressionCompletedEvent.Set();
      }
    }

    public IMultiThreadItem Item;
    public bool IsFree;
    public uint UpdateIndex;
    public COutMemStream OutStreamSpec;
    public Stream OutStream;
    public AutoResetEvent CompressEvent;
    public AutoResetEvent CompressionCompletedEvent;

    private Thread m_thread;
    private volatile bool m_exitThread;
  }
}
