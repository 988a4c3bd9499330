/*
 * Presents the ZipReader's current item as a forward-only Stream that can be handed to any code
 * reading streams. Read forwards to ZipReader.ReadItemData, which decides how many bytes come back
 * and when the item ends. Length, Position, Seek, SetLength and Write throw NotSupportedException,
 * and Flush does nothing; the reader is the only state kept.
 */
using System;
using System.IO;

namespace Xceed.Zip.ReaderWriter
{
  // A read-only stream over the data of the ZipReader's current item.
  internal class ItemDataStreamReader : Stream
  {
    public ItemDataStreamReader( ZipReader zipReader )
    {
      m_zipReader = zipReader;
    }

    public override bool CanRead
    {
      get { return true; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return false; }
    }

    public override long Length
    {
      get { throw new NotSupportedException(); }
    }

    public override long Position
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      return m_zipReader.ReadItemData( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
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

    private ZipReader m_zipReader;
  }
}
