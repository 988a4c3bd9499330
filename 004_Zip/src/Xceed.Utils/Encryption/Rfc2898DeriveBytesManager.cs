using System;
using System.Collections;
using System.Security.Cryptography;

using Xceed.Compression;

namespace Xceed.Utils.Encryption
{
  /// <summary>
  /// Cache of derived-key records, kept sorted by password and then salt so lookups can
  /// binary-search. All list access happens under m_lock.
  /// </summary>
  internal class Rfc2898DeriveBytesManager : IDisposable
  {
    public Rfc2898DeriveBytesManager()
    {
      m_lock = new object();
      m_data = new System.Collections.Generic.List<Rfc2898DeriveBytesRecord>();
    }

    ~Rfc2898DeriveBytesManager()
    {
      this.Dispose(false);
    }

    #region IDisposable Members

    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    #endregion

    /// <summary>
    /// An explicit dispose zeroes each cached EncryptionKey before dropping the list. The finalizer
    /// path only drops the reference.
    /// </summary>
    protected virtual void Dispose(bool explicitDispose)
    {
      if (m_data != null)
      {
        if (explicitDispose)
        {
          lock (m_lock)
          {
            foreach (Rfc2898DeriveBytesRecord record in m_data)
            {
              System.Array.Clear(record.EncryptionKey, 0, record.EncryptionKey.Length);
            }

            m_data.Clear();
          }
        }

        m_data = null;
      }
    }

    protected class RecordComparer : System.Collections.Generic.IComparer<Rfc2898DeriveBytesRecord>
    {
      private bool m_saltFullCompare;

      public RecordComparer(bool saltFullCompare)
      {
        m_saltFullCompare = saltFullCompare;
      }

      /// <summary>
      /// Orders by length first, then byte by byte. Two references to the same array, or two nulls,
      /// compare equal.
      /// </summary>
      private static int CompareArrays(byte[] left, byte[] right)
      {
        if (left == right)
          return 0;

        if (left == null || right == null)
          return -1;

        int result = (left.Length - right.Length);
        if (result != 0)
          return result;

        for (int i = 0; i < left.Length; ++i)
        {
          result = (left[i] - right[i]);
          if (result != 0)
            return result;
        }

        return 0;
      }

      #region IComparer<Rfc2898DeriveBytesRecord> Members

      public int Compare(Rfc2898DeriveBytesRecord x, Rfc2898DeriveBytesRecord y)
      {
        int result = CompareArrays(x.Password, y.Password);
        if (result == 0)
        {
          // The salt can be null, so null salts are ordered before non-null ones.
          byte[] xSalt = x.Salt;
          byte[] ySalt = y.Salt;
          if (xSalt != null)
          {
            if (ySalt == null)
            {
              result = 1;
            }
            else
            {
              // A partial comparison only compares the salt lengths, so a record
              // can be found by password and salt size alone.
              int xSaltLength = xSalt.Length;

              result = checked(xSaltLength - ySalt.Length);
              if (result == 0 && m_saltFullCompare)
              {
                for (int i = 0; i < xSaltLength; i++)
                {
                  result = (xSalt[i] - ySalt[i]);
                  if (result != 0)
                    break;
                }
              }
            }
          }
          else if (ySalt != null)
          {
            result = -1;
          }
        }

        return result;
      }

      #endregion
    }

    /// <summary>
    /// Any record with the same password and the same salt length matches. A negative saltLength
    /// makes the allocation throw OverflowException.
    /// </summary>
    public bool FindRfc2898DeriveBytesData(byte[] password, int saltLength, out Rfc2898DeriveBytesRecord record)
    {
      // Since we don't care about the salt value, we put in "something"
      // that is the size of the salt used to generate the derived key.
      byte[] tempSalt = new byte[saltLength];

      return FindRfc2898DeriveBytesData(password, tempSalt, m_partialRecordComparer, out record) >= 0;
    }

    public bool FindRfc2898DeriveBytesData(byte[] password, byte[] salt, out Rfc2898DeriveBytesRecord record)
    {
      return FindRfc2898DeriveBytesData(password, salt, m_recordComparer, out record) >= 0;
    }

    /// <summary>
    /// Returns the BinarySearch result. On a hit, record is replaced by the cached one; on a miss,
    /// it stays the newly built probe.
    /// </summary>
    protected int FindRfc2898DeriveBytesData(byte[] password, byte[] salt, System.Collections.Generic.IComparer<Rfc2898DeriveBytesRecord> comparer, out Rfc2898DeriveBytesRecord record)
    {
      int index = -1;

      // create a record to search for
      record = new Rfc2898DeriveBytesRecord(password, salt);

      lock (m_lock)
      {
        // Find the closest element.
        index = m_data.BinarySearch(record, comparer);

        if (index >= 0)
          record = m_data[index];
      }

      return index;
    }

    public void CacheRfc2898DeriveBytesData(Rfc2898DeriveBytesRecord record)
    {
      lock (m_lock)
      {
        // Find the closest element.
        int index = m_data.BinarySearch(record, m_recordComparer);

        // We don't want to put this new value into the list if we already have this password.
        if (index < 0)
        {
          // The complement of a negative BinarySearch result is the insertion point that keeps the
          // list sorted.
          index = (~index);
          m_data.Insert(index, record);
        }
      }
    }

    /// <summary>
    /// On a miss, the new record itself is inserted and returned with false, so later lookups find
    /// that same instance.
    /// </summary>
    public bool ObtainRfc2898DeriveBytesData(byte[] password, byte[] salt, out Rfc2898DeriveBytesRecord record)
    {
      record = new Rfc2898DeriveBytesRecord(password, salt);

      bool wasFound = false;

      lock (m_lock)
      {
        // Find the closest element.
        int index = m_data.BinarySearch(record, m_recordComparer);

        // We don't want to put this new value into the list if we already have this password.
        if (index < 0)
        {
          index = (~index);
          m_data.Insert(index, record);
        }
        else
        {
          record = m_data[index];
          wasFound = true;
        }
      }

      return wasFound;
    }

    private System.Collections.Generic.List<Rfc2898DeriveBytesRecord> m_data;
    private object m_lock;

    protected static readonly RecordComparer m_recordComparer = new RecordComparer(true);
    protected static readonly RecordComparer m_partialRecordComparer = new RecordComparer(false);
  }
}
