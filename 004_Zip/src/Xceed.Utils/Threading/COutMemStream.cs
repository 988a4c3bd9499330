/*
 * Write fills the manager's blocks in order, tracking the next byte by block index and offset and
 * raising TotalSize. When no block is left it waits on the stop event, the real-stream event and,
 * in lock mode, the manager's semaphore. CreateEvents must run once, and Init before each item.
 * SetSeqOutStream must be called before real-stream writes. The buffered blocks then leave through
 * WriteToRealStream or DetachData.
 */
using System;
using System.IO;
using System.Threading;

namespace Xceed.Utils.Threading
{
  // The output of a worker thread: kept in memory blocks of the manager until the item can be
  // written to its real destination, or written there directly once the stream is switched to
  // the real stream mode (which the worker sees when it waits for a free block).
  internal class COutMemStream : Stream
  {
    public COutMemStream( CMemBlockManagerMt memManager )
    {
      m_memManager = memManager;
    }

    /// <summary>
    /// Init resets the real-stream event, so this must run before it.
    /// </summary>
    public void CreateEvents()
    {
      m_stopWritingEvent = new ManualResetEvent( false );
      m_writeToRealStreamEvent = new ManualResetEvent( false );
    }

    /// <summary>
    /// Returns to buffering with no blocks held and lock mode on, ready for the next item.
    /// </summary>
    public void Init()
    {
      m_writeToRealStreamEvent.Reset();
      m_unlockEventWasSent = false;
      m_realStreamMode = false;
      this.Free();
      m_curBlockPos = 0;
      m_curBlockIndex = 0;
    }

    public bool WasUnlockEventSent()
    {
      return m_unlockEventWasSent;
    }

    public void SetSeqOutStream( ISequentialWriteStream outStream )
    {
      m_outSeqStream = outStream;
    }

    /// <summary>
    /// The flag lets WasUnlockEventSent tell the owner the switch was asked for, even before the
    /// worker has acted on it.
    /// </summary>
    public void SetRealStreamMode()
    {
      m_unlockEventWasSent = true;
      m_writeToRealStreamEvent.Set();
    }

    /// <summary>
    /// Makes a Write waiting for a block throw IOException, which releases a blocked worker; the
    /// null check allows calls before CreateEvents.
    /// </summary>
    public void StopWriting()
    {
      if( m_stopWritingEvent != null )
        m_stopWritingEvent.Set();
    }

    public void WriteToRealStream()
    {
      // All buffered blocks go out before they are returned to the manager, so nothing is freed
      // unwritten.
      if( m_blocks.WriteToStream( m_memManager, m_memManager.GetBlockSize(), m_outSeqStream ) != MyWindows.S_OK )
        throw new IOException( "The compressed data could not be written to its destination." );

      m_blocks.Free( m_memManager );
    }

    public void ReleaseOutStream()
    {
      IDisposable outStream = m_outSeqStream as IDisposable;

      if( outStream != null )
        outStream.Dispose();

      m_outSeqStream = null;
    }

    public void DetachData( CMemBlocks2 blocks )
    {
      // The given object takes over the blocks; Free then resets this stream and turns lock mode
      // back on.
      m_blocks.Detach( blocks, m_memManager );
      this.Free();
    }

    #region Stream implementation

    public override bool CanRead
    {
      get { return false; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return true; }
    }

    public override long Length
    {
      get { return ( long )m_blocks.TotalSize; }
    }

    public override long Position
    {
      // Example: block size 65536, block index 2, offset 100 gives 2 × 65536 + 100 = 131172.
      get { return ( long )( ( ulong )m_curBlockIndex * m_memManager.GetBlockSize() + m_curBlockPos ); }
      set { throw new NotSupportedException(); }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      if( m_realStreamMode )
      {
        this.WriteToSeqOutStream( buffer, offset, count );
        return;
      }

      uint blockSize = m_memManager.GetBlockSize();

      while( count > 0 )
      {
        if( m_curBlockIndex < m_blocks.Blocks.Size() )
        {
          int curSize = ( int )Math.Min( blockSize - m_curBlockPos, ( uint )count );
          // Each entry of Blocks is an offset into the manager's shared Data array, so the copy
          // goes to that offset plus the position in the block.
          Buffer.BlockCopy( buffer, offset, m_memManager.Data, ( int )( m_blocks.Blocks[ m_curBlockIndex ] + m_curBlockPos ), curSize );
          offset += curSize;
          count -= curSize;
          m_curBlockPos += ( uint )curSize;

          // TotalSize follows the furthest byte written, which Length reports.
          ulong pos = ( ulong )m_curBlockIndex * blockSize + m_curBlockPos;
          if( pos > m_blocks.TotalSize )
            m_blocks.TotalSize = pos;

          if( m_curBlockPos == blockSize )
          {
            m_curBlockIndex++;
            m_curBlockPos = 0;
          }

          continue;
        }

        // WaitAny returns the lowest signalled index, so stop wins over the switch and the switch
        // over a free block. Without lock mode no semaphore is waited on, so only stop or the
        // switch ends the wait.
        WaitHandle[] events = m_blocks.LockMode
          ? new WaitHandle[] { m_stopWritingEvent, m_writeToRealStreamEvent, m_memManager.Semaphore }
          : new WaitHandle[] { m_stopWritingEvent, m_writeToRealStreamEvent };

        switch( WaitHandle.WaitAny( events ) )
        {
          case 0:
            throw new IOException( "The writing was stopped." );

          // Buffered blocks are written first so the destination keeps the byte order; the rest of
          // this call then goes straight out, as do later writes.
          case 1:
            m_realStreamMode = true;
            this.WriteToRealStream();
            this.WriteToSeqOutStream( buffer, offset, count );
            return;
        }

        // Reached only after a semaphore slot was taken; 0xffffffff means the manager had no block
        // to give.
        uint block = m_memManager.AllocateBlock();

        if( block == 0xffffffff )
          throw new IOException( "No memory block is free." );

        m_blocks.Blocks.Add( block );
      }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException();
    }

    public override void Flush()
    {
    }

    #endregion

    private void WriteToSeqOutStream( byte[] buffer, int offset, int count )
    {
      if( StreamUtils.WriteStream( m_outSeqStream, buffer, offset, ( uint )count ) != MyWindows.S_OK )
        throw new IOException( "The compressed data could not be written to its destination." );
    }

    private void Free()
    {
      // Lock mode is turned on after every free, so waits for blocks by the next item go through
      // the semaphore.
      m_blocks.Free( m_memManager );
      m_blocks.LockMode = true;
    }

    private CMemBlockManagerMt m_memManager;
    private CMemLockBlocks m_blocks = new CMemLockBlocks();
    private uint m_curBlockIndex;
    private uint m_curBlockPos;
    private ManualResetEvent m_stopWritingEvent;
    private ManualResetEvent m_writeToRealStreamEvent;
    private volatile bool m_unlockEventWasSent;
    private volatile bool m_realStreamMode;
    private ISequentialWriteStream m_outSeqStream;
  }
}
