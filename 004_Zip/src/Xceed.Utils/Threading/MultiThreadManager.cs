/*
 * Runs queued items on a fixed pool of worker threads while committing each item's output to its
 * destination in queue order. Each dispatched item gets a slot in refs.Refs in dispatch order, and
 * mtItemIndex points at the next slot to commit. The oldest running item is switched to write
 * straight to its destination. Items that finish out of turn have their buffered blocks detached
 * into their slot and written when their turn comes. Items that cannot go to a thread run on the
 * calling thread once nothing is running and all earlier output is committed. Start must run
 * before ProcessItems.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Xceed.FileSystem.Threading;
using System.IO;

namespace Xceed.Utils.Threading
{
  internal class MultiThreadManager
  {
    /// <summary>
    /// WaitHandle.WaitAny accepts at most 64 handles, and one completion event is waited on per
    /// busy thread, so the thread count is capped at 64.
    /// </summary>
    public const int MaxThreads = 64;
    const int MaxWaitObjects = 64;

    // Additional
    public const int MinMemoryPerThread = (1 << 20);
    /// <summary>
    /// Memory per thread is clamped between 1 MiB and 1 GiB, defaults to 32 MiB, and is split into
    /// 64 KiB blocks.
    /// </summary>
    public const int DefaultMemoryPerThread = 32 * MinMemoryPerThread;
    public const int MaxMemoryPerThread = 1024 * MinMemoryPerThread;
    const int BlockSize = 65536;

    private ConcurrentQueue<IMultiThreadItem> m_items;

    protected int NumThreadsInternal;
    protected int MemoryPerThreadInternal;

    CMemBlockManagerMt memManager;
    CMemRefs refs;
    DisposableListContainer<CThreadInfo> threads;

    /// <summary>
    /// These are parallel lists with one entry per busy thread in dispatch order, and entry 0 is
    /// always the oldest running item.
    /// </summary>
    List<System.Threading.WaitHandle> compressingCompletedEvents;
    List<int> threadIndices;

    uint mtItemIndex;
    uint itemIndex;

    public MultiThreadManager()
      : this(0, 0)
    {
    }

    public MultiThreadManager( int numThreads, int memoryPerThread )
    {
      // The parameterless constructor passes zeros, which become one thread and 32 MiB.
      numThreads = ComputeEffectiveNumThreads( numThreads );
      memoryPerThread = ComputeEffectiveMemoryPerThread( memoryPerThread );

      NumThreadsInternal = numThreads;
      MemoryPerThreadInternal = memoryPerThread;
      Initialize();
    }

    private void Initialize()
    {
      m_items = new ConcurrentQueue<IMultiThreadItem>();
    }

    ~MultiThreadManager()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose( bool explicitDispose )
    {
      if (threads != null)
      {
        threads.Dispose();
        refs.Dispose();
      }

      refs = null;
      threads = null;
    }

    public int NumThreads
    {
      get
      {
        return NumThreadsInternal;
      }
    }

    public int MemoryPerThread
    {
      get
      {
        return MemoryPerThreadInternal;
      }
    }

    public void Start()
    {
      memManager = new CMemBlockManagerMt( BlockSize );
      refs = new CMemRefs( memManager );
      threads = new DisposableListContainer<CThreadInfo>();

      compressingCompletedEvents = new List<System.Threading.WaitHandle>();
      threadIndices = new List<int>();

      // For example, 2 threads with 32 MiB each ask for 2 × 512 = 1024 blocks, all counted by the
      // semaphore; if that fails, fewer blocks are allocated.
      memManager.AllocateSpaceAlways( (uint)( NumThreadsInternal * ( MemoryPerThreadInternal / BlockSize ) ), 0 );

      for( int i = 0; i < NumThreadsInternal; ++i )
      {
        threads.List.Add( new CThreadInfo() );
      }

      for( int i = 0; i < NumThreadsInternal; ++i )
      {
        CThreadInfo info = threads.List[ i ];
        info.CreateEvents();
        info.OutStreamSpec = new COutMemStream( memManager );
        info.OutStreamSpec.CreateEvents();
        info.OutStream = info.OutStreamSpec;
        info.IsFree = true;
        info.CreateThread();
      }

      mtItemIndex = 0;
      itemIndex = 0;
    }

    public static int ComputeEffectiveNumThreads()
    {
      return ComputeEffectiveNumThreads( 2 /* default, seems ok for Zip */ );
    }

    public static int ComputeEffectiveNumThreads( int numThreads )
    {
      // Clamps the count to between 1 and the smaller of the processor count and MaxThreads; for
      // example, 8 on a 4-processor machine gives 4, and 0 gives 1.
      if( numThreads > Environment.ProcessorCount )
        numThreads = Environment.ProcessorCount;
      
      if( numThreads > MaxThreads )
        numThreads = MaxThreads;
      
      if( numThreads > MaxThreads )
        numThreads = MaxThreads;
      
      if( numThreads < 1 )
        numThreads = 1;
      
      return numThreads;
    }

    public static int ComputeEffectiveMemoryPerThread( int memoryPerThread )
    {
      // For example, 500000 is raised to 1048576, and 0 becomes 33554432.
      if( memoryPerThread <= 0 )
        memoryPerThread = DefaultMemoryPerThread;
      else if( memoryPerThread < MinMemoryPerThread )
        memoryPerThread = MinMemoryPerThread;
      else if( memoryPerThread > MaxMemoryPerThread )
        memoryPerThread = MaxMemoryPerThread;

      return memoryPerThread;
    }

    public void QueueItem( IMultiThreadItem item )
    {
      m_items.Enqueue( item );
    }

    public void ProcessItems(bool wait)
    {
      // Loops while items are queued, threads are busy, or dispatched output is still uncommitted.
      while ( !m_items.IsEmpty || threadIndices.Count > 0 || mtItemIndex < refs.Refs.Count )
      {
        // An item processed in sequential mode waits until the items before it are written.
        IMultiThreadItem next;
        // Dispatch needs a queued item and a free thread, plus either a head item that can go to a
        // thread or an idle pool with all output committed.
        if( !m_items.IsEmpty && threadIndices.Count < NumThreadsInternal
          && ( ( m_items.TryPeek( out next ) && next.CanBeProcessed() ) || ( threadIndices.Count == 0 && mtItemIndex == refs.Refs.Count ) ) )
        {
          IMultiThreadItem item;
          int startThreadIndex;

          for( startThreadIndex = 0; startThreadIndex < NumThreadsInternal; ++startThreadIndex )
          {
            CThreadInfo info = threads.List[ startThreadIndex ];
            if( info.IsFree )
            {
              m_items.TryDequeue( out item );

              if(item.CanBeProcessed() == false)
              {
                // item can't be handed to a thread because of dependent items,
                // process it directly in sequential mode

                item.Setup(null);
                System.Exception ex;
                item.Process(out ex);
                item.Complete(ex);
                break;
              }
              else
              {
                info.IsFree = false;
                item.Setup( info.OutStreamSpec );
                // A new refs slot, whose index is stored in UpdateIndex, receives this item's data
                // if the item finishes before its turn.
                refs.Refs.Add( new CMemBlocks2() );
                info.Item = item;
                info.OutStreamSpec.Init();

                info.CompressEvent.Set();
                info.UpdateIndex = ( uint )( refs.Refs.Count - 1 );
                compressingCompletedEvents.Add( info.CompressionCompletedEvent );
                threadIndices.Add( startThreadIndex );

                break;
              }
            }
          }

          // After a dispatch or a sequential run, the loop tries to dispatch again before
          // committing anything.
          if( startThreadIndex < NumThreadsInternal )
          {
            item = null;
            ++itemIndex;
            if( m_items.IsEmpty )
            {
              continue;
            }
            else
            {
              IMultiThreadItem peek;
              m_items.TryPeek( out peek );
              continue;
            }
          }
        }

        // All threads is busy or Output Queue is empty

        CMemBlocks2 blocks = refs.Refs[ (int)mtItemIndex ];
        if( blocks.Defined )
        {
          IMultiThreadItem item = blocks.Item;
          Exception ex = item.Exception;
          if (ex == null)
          {
            // A failed item's blocks are freed without being written, and Complete receives its
            // exception.
            using (Stream stream = item.OpenPhysicalDestination())
            {
              ISequentialWriteStream destStream = new GenericSequentialWriteStream(stream);
              blocks.WriteToStream(memManager, memManager.GetBlockSize(), destStream);
            }
          }

          blocks.FreeOpt(memManager);
          blocks.Item = null;
          item.Complete(ex);
          ++mtItemIndex;
          continue;
        }

        // we must wait finishing of a thread
        CThreadInfo firstCompressingInfo = threads.List[ threadIndices[ 0 ] ];
        // The oldest running item is next to commit, so unless WasUnlockEventSent reports true,
        // its stream is pointed at the real destination.
        if (!firstCompressingInfo.OutStreamSpec.WasUnlockEventSent())
        {
          ISequentialWriteStream destStream = new GenericSequentialWriteStream(firstCompressingInfo.Item.OpenPhysicalDestination());
          firstCompressingInfo.OutStreamSpec.SetSeqOutStream(destStream);
          firstCompressingInfo.OutStreamSpec.SetRealStreamMode();
        }
        if( wait == false )
        {
          // Without waiting, the method returns while threads are still running, and a later call
          // continues from the same state.
          break;
        }

        int waitResult = System.Threading.WaitHandle.WaitAny( compressingCompletedEvents.ToArray() );
        CThreadInfo completedInfo = threads.List[ threadIndices[ waitResult ] ];
        completedInfo.IsFree = true;

        // The index from WaitAny is also the position in threadIndices, because both lists are
        // kept in step.
        threadIndices.RemoveAt( waitResult );
        compressingCompletedEvents.RemoveAt( waitResult );

        IMultiThreadItem waitItem = completedInfo.Item;
        Exception exception = waitItem.Exception;
        // Index 0 is the item at mtItemIndex, so its stream's WriteToRealStream runs and the item
        // is committed at once.
        if( waitResult == 0 ) // firstCompressingItem
        {
          if (exception == null)
          {
            completedInfo.OutStreamSpec.WriteToRealStream();
            completedInfo.OutStreamSpec.ReleaseOutStream();
          }
          waitItem.Complete(exception);
          ++mtItemIndex;
        }
        else
        {
          // A later item finished first, so its data moves into its refs slot and Defined lets the
          // branch above write it in turn.
          CMemBlocks2 blocks2 = refs.Refs[ unchecked( (int)completedInfo.UpdateIndex ) ];
          completedInfo.OutStreamSpec.DetachData( blocks2 );
          completedInfo.OutStreamSpec.ReleaseOutStream();
          blocks2.Defined = true;
          blocks2.Item = waitItem;
        }
      }
    }
  }
}
