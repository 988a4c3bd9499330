/*
 * Adds a lock around the inherited free list and a semaphore counting the blocks beyond
 * numNoLockBlocks. Freeing a block in lock mode returns one semaphore count, and
 * ReleaseLockedBlocks returns several counts at once.
 */
using System;

namespace Xceed.Utils.Threading
{
	class CMemBlockManagerMt : CMemBlockManager
  {
    private object _criticalSection;
    public System.Threading.Semaphore Semaphore;

    public UInt32 AllocateSpace(UInt32 numBlocks, UInt32 numNoLockBlocks)
		{
			if (numNoLockBlocks > numBlocks)
			{
				return MyWindows.E_INVALIDARG;
			}
			
      if (!AllocateSpace(numBlocks))
			{
				return MyWindows.E_OUTOFMEMORY;
			}
			
      // Only the blocks beyond numNoLockBlocks are counted by the semaphore.
      UInt32 numLockBlocks = numBlocks - numNoLockBlocks;
			Threads.Semaphore_Close(ref Semaphore);
			
      return Threads.Semaphore_Create(ref Semaphore, numLockBlocks, numLockBlocks);
		}


		public UInt32 AllocateSpaceAlways(UInt32 desiredNumberOfBlocks, UInt32 numNoLockBlocks)
		{
			if (numNoLockBlocks > desiredNumberOfBlocks)
			{
				return MyWindows.E_INVALIDARG;
			}
			
      while (true)
			{
				if (AllocateSpace(desiredNumberOfBlocks, numNoLockBlocks) == MyWindows.S_OK)
				{
					return MyWindows.S_OK;
				}

				if (desiredNumberOfBlocks == numNoLockBlocks)
				{
					return MyWindows.E_OUTOFMEMORY;
				}
				
        // On failure this halves the lockable part and retries; for example, 64 blocks with 0
        // no-lock blocks tries 32, 16 and so on down to 0 before returning E_OUTOFMEMORY.
        desiredNumberOfBlocks = numNoLockBlocks + ((desiredNumberOfBlocks - numNoLockBlocks) >> 1);
			}
		}

    /// <summary>
    /// This hides the base method rather than overriding it, so it only runs when called through
    /// this type.
    /// </summary>
    public new void FreeSpace()
    {
      Threads.Semaphore_Close(ref Semaphore);
      base.FreeSpace();
    }

    public UInt32 AllocateBlock()
    {
      lock (_criticalSection)
      {
        return _AllocateBlock();
      }
    }

    public void FreeBlock(UInt32 p)
    {
      FreeBlock(p, false);
    }

    public void FreeBlock(UInt32 p, bool lockMode)
    {
      if (p == 0xffffffff)
      {
        return;
      }
      lock (_criticalSection)
      {
        _FreeBlock(p);
      }
      if (lockMode)
      {
        Threads.Semaphore_Release1(Semaphore);
      }
    }

		public CMemBlockManagerMt()
      : this(1048576)
		{
		}

    public CMemBlockManagerMt(UInt32 blockSize)
      : base(blockSize)
		{
      Threads.CriticalSection_Init(ref _criticalSection);
		}

    public UInt32 ReleaseLockedBlocks(int number)
    {
      return Threads.Semaphore_ReleaseN(Semaphore, (uint)number);
    }
  }
}
