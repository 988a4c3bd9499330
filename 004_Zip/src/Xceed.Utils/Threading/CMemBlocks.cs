/*
 * Holds the ordered block offsets and the byte length of one buffered output. It can return those
 * blocks to a manager without releasing semaphore counts, or write the content to a stream.
 */
using System;

namespace Xceed.Utils.Threading
{
  class CMemBlocks
	{
	  public CRecordVector<UInt32> Blocks = new CRecordVector<UInt32>();
		public UInt64 TotalSize;
    
		private void Free(CMemBlockManagerMt manager) 
		{
			while (Blocks.Size() > 0)
			{
				manager.FreeBlock(Blocks.Back());
				Blocks.DeleteBack();
			}
			TotalSize = 0;
		}

		public void FreeOpt(CMemBlockManagerMt manager) 
		{
			Free(manager);
			Blocks.ClearAndFree();
		}

		public UInt32 WriteToStream(CMemBlockManager manager, UInt32 blockSize, ISequentialWriteStream outStream)
		{
			UInt64 remainSize = TotalSize;
			UInt32 blockIndex = 0;
			// Each block supplies blockSize bytes except the last; for example, a TotalSize of
			// 150000 with 65536-byte blocks writes 65536, 65536 and 18928 bytes. Running out of
			// blocks returns E_FAIL.
			while (remainSize > 0)
			{
				UInt32 curSize = blockSize;
				if (remainSize < curSize)
				{
					curSize = (UInt32)remainSize;
				}
				if (blockIndex >= Blocks.Size())
				{
					return MyWindows.E_FAIL;
				}
				
        UInt32 res;
				res = StreamUtils.WriteStream(outStream, manager.Data, (Int32)Blocks[(int)blockIndex], curSize);
				if (res != MyWindows.S_OK)
				{
					return res;
				}
				remainSize -= curSize;
				blockIndex++;
			}
			return MyWindows.S_OK;
		}
	}
}
