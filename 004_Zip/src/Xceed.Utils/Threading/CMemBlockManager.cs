/*
 * Splits one byte array into fixed-size blocks identified by byte offset and keeps the free blocks
 * in a singly linked list. Each free block stores the next block's offset in its own first four
 * bytes, and 0xffffffff serves as both the end marker and the "no block" value. AllocateSpace
 * builds the list, _AllocateBlock pops from it and _FreeBlock pushes onto it; nothing here takes a
 * lock.
 */
using System;

namespace Xceed.Utils.Threading
{
	class CMemBlockManager
	{
    private byte[] _data;
		private UInt32 _blockSize;
		private UInt32 _headFree;

		public bool AllocateSpace(UInt32 numBlocks)
		{
			FreeSpace();
      // A block under 4 bytes cannot hold the link, and the division check rejects products that
      // wrapped past UInt32.
      if (_blockSize < 4 || numBlocks < 1)
      {
        return false;
      }
      UInt32 requiredSize = numBlocks * _blockSize;
			if (requiredSize / _blockSize != numBlocks)
			{
				return false;
			}
			
      try
      {
        _data = new byte[requiredSize];
      }
      catch (OutOfMemoryException)
      {
        return false;
      }
      catch (OverflowException)
      {
        return false;
      }
			if (_data == null)
			{
				return false;
			}
			UInt32 nextBlockOffset = 0;
			UInt32 i;
			// Links each block to the next; for example, three 65536-byte blocks chain 0 → 65536 →
			// 131072 → end.
			for (i = 0; i + 1 < numBlocks; i++, nextBlockOffset += _blockSize)
			{
				Buffer.BlockCopy(BitConverter.GetBytes(nextBlockOffset + _blockSize), 0, _data, (Int32)nextBlockOffset, 4);
			}

			Buffer.BlockCopy(BitConverter.GetBytes(0xffffffff), 0, _data, (Int32)nextBlockOffset, 4);

			_headFree = 0;
			return true;
		}

    public void FreeSpace()
    {
      _data = null;
      _headFree = 0xffffffff;
    }
    
		public UInt32 _AllocateBlock()
		{
			if (_headFree == 0xffffffff)
			{
        return unchecked((UInt32)(-1));
			}
			UInt32 p = _headFree;
			_headFree = BitConverter.ToUInt32(_data, (Int32)_headFree);
			return p;
		}

		public void _FreeBlock(UInt32 p)
		{
      if (p == 0xffffffff)
      {
        return;
      }
      Buffer.BlockCopy(BitConverter.GetBytes(_headFree), 0, _data, (Int32)p, 4);
			_headFree = p;
		}

    public CMemBlockManager()
      : this(1048576)
    {
    }

    public CMemBlockManager(UInt32 blockSize)
		{
      _data = null;
      _blockSize = blockSize;
			_headFree = unchecked((UInt32)(-1));
		}

    public byte[] Data
    {
      get
      {
        return _data;
      }
    }

    public uint GetBlockSize()
    {
      return _blockSize;
    }
  }
}
