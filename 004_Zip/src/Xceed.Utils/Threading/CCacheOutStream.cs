/*
 * Puts a 4 MiB write-back cache in front of a seekable IWriteStream, keeping the virtual position
 * and size that callers see apart from the physical position and size of the underlying stream.
 * The cached bytes form one contiguous range starting at _cachedPos, stored in a ring buffer
 * indexed by position modulo the cache size. Write copies into that range, zero-filling gaps past
 * the physical end and flushing when the ring is full or a write falls outside the range, while
 * Seek and SetSize only change the virtual state. Allocate and Init must run before writing, and
 * Dispose flushes and then applies the virtual length and position.
 */
using System;
using System.IO;

namespace Xceed.Utils.Threading
{
  internal class CCacheOutStream : IWriteStream, ISequentialWriteStream, IDisposable, ISeekStream
  {

    /// <summary>
    /// Flushes work in 1 MiB blocks, and the cache is four such blocks; being a power of two, it
    /// lets kCacheMask map any position into the ring.
    /// </summary>
    private const uint kCacheBlockSize = (uint)1 << 20;
    private const uint kCacheSize = kCacheBlockSize << 2;
    private const uint kCacheMask = kCacheSize - 1;

    private IWriteStream _stream;
    private byte[] _cache;
    private ulong _virtPos;
    private ulong _virtSize;
    private ulong _phyPos;
    private ulong _phySize;
    private ulong _cachedPos;
    private uint _cachedSize;

    private UInt32 MyWriteBlock()
    {
      // Flushes up to the next 1 MiB boundary; for example, a _cachedPos of 0x180000 writes
      // 0x80000 bytes.
      return MyWrite((kCacheBlockSize - ((uint)_cachedPos & (kCacheBlockSize - 1))));
    }

    public CCacheOutStream()
    {
      _cache = null;
    }

    public bool Allocate()
    {
      if (_cache == null)
      {
        _cache = new byte[kCacheSize];
      }
      return (_cache != null);
    }

    public uint Init(IWriteStream stream)
    {
      _phyPos = _virtPos = 0;
      _stream = stream;
      _virtPos = (UInt64)_stream.Seek(0, SeekOrigin.Current);
      _virtSize = (UInt64)_stream.Seek(0, SeekOrigin.End);
      _virtPos = (UInt64)_stream.Seek((long)_virtPos, SeekOrigin.Begin);
      _phyPos = _virtPos;
      _phySize = _virtSize;
      _cachedPos = 0;
      _cachedSize = 0;
      return MyWindows.S_OK;
    }

    private uint MyWrite(uint size)
    {
      // Drains bytes from the start of the cached range, and each chunk stops at the ring's end,
      // so a wrapped range takes two passes.
      while (size > 0 && _cachedSize != 0)
      {
        if (_phyPos != _cachedPos)
        {
          _phyPos = (UInt64)_stream.Seek((long)_cachedPos, SeekOrigin.Begin);
        }
        uint offs = (uint)_cachedPos & kCacheMask;
        uint chunkSize = Math.Min(kCacheSize - offs, _cachedSize);
        chunkSize = Math.Min(chunkSize, size);

        uint res;
        res = StreamUtils.WriteStream(_stream, _cache, (int)offs, chunkSize);
        if (res != MyWindows.S_OK)
        {
          throw new IOException("The cached data could not be written to the stream.");
        }

        _phyPos += chunkSize;
        if (_phySize < _phyPos)
        {
          _phySize = _phyPos;
        }
        _cachedPos += chunkSize;
        _cachedSize -= chunkSize;
        size -= chunkSize;
      }
      return MyWindows.S_OK;
    }

    private uint FlushCache()
    {
      return MyWrite(_cachedSize);
    }


    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (_cache != null)
      {
        if (disposing)
        {
          // Data must reach the stream before its length is set, and the last seek restores the
          // caller's virtual position.
          FlushCache();

          if (_virtSize != _phySize)
          {
            _stream.SetSize((long)_virtSize);
          }

          if (_virtPos != _phyPos)
          {
            _stream.Seek((long)_virtPos, SeekOrigin.Begin);
          }
        }
        _cache = null;
      }
    }

    public int Write(byte[] data, int offset, int size)
    {
      int realProcessedSize = 0;

      if (size == 0)
      {
        return realProcessedSize;
      }

      UInt64 newValidBlockPos = _virtPos;
      if (_cachedSize != 0)
      {
        // A write before the cached range cannot extend it, so the cache is emptied and later
        // restarts at the write position.
        if (_virtPos < _cachedPos)
        {
          FlushCache();
        }
        else
        {
          UInt64 cachedEnd = _cachedPos + _cachedSize;
          if (cachedEnd < _virtPos)
          {
            // A gap over bytes the stream already holds cannot be zero-filled without overwriting
            // them, so the cache is flushed instead.
            if (cachedEnd < _phySize)
            {
              FlushCache();
            }
            else
            {
              newValidBlockPos = cachedEnd;
            }
          }
        }
      }

      if (_cachedSize == 0 && _phySize < _virtPos)
      {
        _cachedPos = newValidBlockPos = _phySize;
      }

      if (newValidBlockPos != _virtPos)
      {
        while (true)
        {
          UInt64 cachedEnd = (_cachedPos + _cachedSize);
          uint fillOffset = (uint)cachedEnd & kCacheMask;
          uint fillSize = kCacheSize - fillOffset;
          if (fillSize > (_virtPos - cachedEnd))
          {
            fillSize = (uint)(_virtPos - cachedEnd);
          }
          while (fillSize > (kCacheSize - _cachedSize))
          {
            MyWriteBlock();
          }
          Array.Clear(_cache, (int)fillOffset, (int)fillSize);
          _cachedSize += fillSize;
          if (fillSize == 0)
          {
            break;
          }
        }
      }

      if (_cachedSize == 0)
      {
        _cachedPos = _virtPos;
      }

      uint pos = (uint)_virtPos & kCacheMask;
      // One call never crosses the ring's end, so callers must loop on the returned count.
      size = (int)Math.Min((uint)size, kCacheSize - pos);

      UInt64 cachedEnd2 = (_cachedPos + _cachedSize);

      // Here _virtPos lies inside the cached range, so bytes are overwritten in place up to the
      // range's end and _cachedSize stays the same.
      if (_virtPos != cachedEnd2)
      {
        size = (int)Math.Min((uint)size, (uint)(cachedEnd2 - _virtPos));
      }
      else
      {
        if (_cachedSize == kCacheSize)
        {
          MyWriteBlock();
        }
        uint startPos = (uint)_cachedPos & kCacheMask;
        // This keeps appended data off the unflushed start of the range; with the range starting
        // at ring offset 1000 and a write at 500, only 500 bytes are allowed.
        if (startPos > pos)
        {
          size = (int)Math.Min((uint)size, startPos - pos);
        }
        _cachedSize += (uint)size;
      }

      Buffer.BlockCopy(data, offset, _cache, (int)pos, size);
      realProcessedSize = size;

      _virtPos += (uint)size;
      if (_virtSize < _virtPos)
      {
        _virtSize = _virtPos;
      }

      return realProcessedSize;
    }

    public long Seek(long offset, SeekOrigin seekOrigin)
    {
      // Nothing reaches the underlying stream here. A position past the end is allowed, and a
      // later write zero-fills the gap.
      switch (seekOrigin)
      {
        case SeekOrigin.Current:
          offset += (long)_virtPos;
          goto case SeekOrigin.Begin;

        case SeekOrigin.End:
          offset += (long)_virtSize;
          goto case SeekOrigin.Begin;

        case SeekOrigin.Begin:
          if (offset < 0)
          {
            throw new ArgumentOutOfRangeException("offset");
          }
          _virtPos = (UInt64)offset;
          return offset;

        default:
          throw new InvalidOperationException();
      }
    }

    public void SetSize(long _newSize)
    {
      // Shrinking truncates the stream at once and drops cached bytes past the new size, while
      // growing waits for Dispose. _virtPos is not changed.
      ulong newVirtSize = (UInt64)_newSize;
      _virtSize = newVirtSize;
      if (newVirtSize < _phySize)
      {
        _stream.SetSize((long)newVirtSize);
        _phySize = newVirtSize;
      }

      if (newVirtSize <= _cachedPos)
      {
        _cachedSize = 0;
        _cachedPos = newVirtSize;
      }
      else
      {
        UInt64 cacheEnd = _cachedPos + _cachedSize;
        if (newVirtSize < cacheEnd)
        {
          _cachedSize = (uint)(newVirtSize - _cachedPos);
        }
      }
    }
  }
}
