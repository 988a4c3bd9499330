/*
 * While LockMode is true, each block in the list holds one count of the manager's semaphore, and
 * that count is returned when the block is freed.
 */
using System;

namespace Xceed.Utils.Threading
{
  class CMemLockBlocks : CMemBlocks
	{
	  public bool LockMode = true;

    public void FreeBlock(int index, CMemBlockManagerMt memManager)
    {
      memManager.FreeBlock(Blocks[index], LockMode);
      // The slot becomes 0xffffffff, which the manager ignores, so freeing the slot again does
      // nothing.
      Blocks[index] = 0xffffffff;
    }

    public void Free(CMemBlockManagerMt memManager)
		{
			while (Blocks.Size() > 0)
			{
        FreeBlock((int)(Blocks.Size() - 1), memManager);
        Blocks.DeleteBack();
			}
			TotalSize = 0;
		}


		public UInt32 SwitchToNoLockMode(CMemBlockManagerMt memManager)
		{
			if (LockMode)
			{
				if (Blocks.Size() > 0)
				{
          // Returns every held count at once, so later frees release no further counts.
          UInt32 res = memManager.ReleaseLockedBlocks((int)Blocks.Size());
					if (res != MyWindows.S_OK)
					{
						return res;
					}
				}
				LockMode = false;
			}
			return MyWindows.S_OK;
		}


		public void Detach(CMemLockBlocks blocks, CMemBlockManagerMt memManager)
		{
			blocks.Free(memManager);
			blocks.LockMode = LockMode;
			UInt64 curTotal = 0;
			UInt32 blockSize = memManager.GetBlockSize();
			// Blocks covering TotalSize move to the target and the rest are freed; for example,
			// 100000 bytes in three 65536-byte blocks moves two blocks and frees one. Blanked
			// slots make the final Free a no-op on moved blocks.
			for (int i = 0; i < Blocks.Size(); i++)
			{
				if (curTotal < TotalSize)
				{
					blocks.Blocks.Add(Blocks[i]);

				}
				else
				{
					FreeBlock(i, memManager);
				} 
				Blocks[i] = 0xffffffff;
				curTotal += blockSize;
      }
      blocks.TotalSize = TotalSize;

			Free(memManager);
		}
	}
}
