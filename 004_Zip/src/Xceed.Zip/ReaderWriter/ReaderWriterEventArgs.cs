/*
 * Event data that ZipReader and ZipWriter give their handlers: byte progress for the current item,
 * and, for an item whose password fails, a place to put another password or ask to stop. Each
 * carries the item's ZipItemLocalHeader. Only the internal constructors set values, and
 * NewPassword and Abort are the only members a handler can change.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  public class ZipReaderByteProgressionEventArgs : EventArgs
  {
    /// <summary>
    /// With no total known, BytesToProcess is left at 0.
    /// </summary>
    internal ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed )
      : this( zipItemLocalHeader, bytesProcessed, 0 )
    {
    }

    internal ZipReaderByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed, long bytesToProcess )
    {
      m_zipItemLocalHeader = zipItemLocalHeader;
      m_bytesProcessed = bytesProcessed;
      m_bytesToProcess = bytesToProcess;
    }

    public ZipItemLocalHeader ZipItemLocalHeader
    {
      get { return m_zipItemLocalHeader; }
    }

    // The uncompressed bytes read so far from the current item.
    public long BytesProcessed
    {
      get { return m_bytesProcessed; }
    }

    // The uncompressed size of the current item, or 0 when its header does not tell.
    public long BytesToProcess
    {
      get { return m_bytesToProcess; }
    }

    private ZipItemLocalHeader m_zipItemLocalHeader;
    private long m_bytesProcessed;
    private long m_bytesToProcess;
  }

  /// <summary>
  /// Unlike the reader's event data, this carries no total, only the bytes written so far.
  /// </summary>
  public class ZipWriterByteProgressionEventArgs : EventArgs
  {
    internal ZipWriterByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, long bytesProcessed )
    {
      m_zipItemLocalHeader = zipItemLocalHeader;
      m_bytesProcessed = bytesProcessed;
    }

    public ZipItemLocalHeader ZipItemLocalHeader
    {
      get { return m_zipItemLocalHeader; }
    }

    // The uncompressed bytes written so far to the current item.
    public long BytesProcessed
    {
      get { return m_bytesProcessed; }
    }

    private ZipItemLocalHeader m_zipItemLocalHeader;
    private long m_bytesProcessed;
  }

  public class ZipReaderInvalidPasswordEventArgs : EventArgs
  {
    internal ZipReaderInvalidPasswordEventArgs( ZipItemLocalHeader zipItemLocalHeader )
    {
      m_zipItemLocalHeader = zipItemLocalHeader;
    }

    public ZipItemLocalHeader ZipItemLocalHeader
    {
      get { return m_zipItemLocalHeader; }
    }

    /// <summary>
    /// Whatever a handler sets here is stored without checking.
    /// </summary>
    public string NewPassword
    {
      get { return m_newPassword; }
      set { m_newPassword = value; }
    }

    public bool Abort
    {
      get { return m_abort; }
      set { m_abort = value; }
    }

    private ZipItemLocalHeader m_zipItemLocalHeader;
    /// <summary>
    /// Defaults to string.Empty rather than null, so a handler that sets nothing still leaves a
    /// non-null value.
    /// </summary>
    private string m_newPassword = string.Empty;
    private bool m_abort;
  }
}
