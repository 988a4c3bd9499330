/*
 * Orders StorageKeys by disk number, then offset. The interface implementations use the strict
 * "adding" mode and the static two-argument Compare uses the lenient one. Adding mode also checks
 * ranges for overlap and gives distinct keys at the same offset a nonzero order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xceed.FileSystem;

namespace Xceed.Utils.Storage
{
  internal class StorageKeyComparer : IComparer, IComparer<StorageKey>
  {
    int IComparer.Compare( Object x, Object y )
    {
      StorageKey leftKey = x as StorageKey;
      StorageKey rightKey = y as StorageKey;

      return Compare( leftKey, rightKey, true );
    }

    int IComparer<StorageKey>.Compare( StorageKey leftKey, StorageKey rightKey )
    {
      return Compare( leftKey, rightKey, true );
    }

    #region Static Methods

    public static int Compare( StorageKey leftKey, StorageKey rightKey )
    {
      return Compare( leftKey, rightKey, false );
    }

    public static int Compare( StorageKey leftKey, StorageKey rightKey, bool adding )
    {
      long leftDataSize;
      long rightDataSize;

      try
      {
        if( leftKey == null || rightKey == null )
        {
          if( adding )
            throw new FileSystemInternalException( "Invalid item comparison." );
          return 0;
        }

        if( Object.ReferenceEquals( leftKey, rightKey ) )
          return 0;

        if( leftKey.DiskNumber != rightKey.DiskNumber )
        {
          if( leftKey.DiskNumber < rightKey.DiskNumber )
            return -1;
          return 1;
        }

        if( leftKey.Offset < rightKey.Offset )
        {
          // e.g. a left key at 100 with TotalSize 50 ends at 150, past a right key at 120, so the
          // ranges overlap.
          if( adding && ( checked( leftKey.Offset + leftKey.TotalSize ) > rightKey.Offset ) )
            throw new FileSystemInternalException( "Overlapping storage keys." );
          return -1;
        }
        else if( leftKey.Offset > rightKey.Offset )
        {
          if( adding && ( checked( rightKey.Offset + rightKey.TotalSize ) > leftKey.Offset ) )
            throw new FileSystemInternalException( "Overlapping storage keys." );
          return 1;
        }

        if( adding )
        {
          leftDataSize = leftKey.TotalSize;
          rightDataSize = rightKey.TotalSize;

          if( leftDataSize > 0 && rightDataSize > 0 )
            throw new FileSystemInternalException( "Overlapping storage keys." );

          // At one offset only one key may hold bytes, and a zero-size key sorts first. Two
          // zero-size keys are ordered by hash code, so adding never reports them equal.
          if( checked( leftDataSize + rightDataSize ) > 0 )
            return ( leftDataSize == 0 ) ? -1 : 1;

          int leftHash = leftKey.GetHashCode();
          int rightHash = rightKey.GetHashCode();
          return leftHash < rightHash ? -1 : 1;
        }

        return 0;
      }
      catch
      {
        // Any exception in the try block, the internal ones above and checked overflow alike, ends
        // here and yields 0, so Compare itself does not throw.
        return 0;
      }
    }

    #endregion Static Methods
  }
}
