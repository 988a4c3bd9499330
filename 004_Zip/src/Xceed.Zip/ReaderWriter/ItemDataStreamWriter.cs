/*
 * Presents the ZipWriter's current item as a write-only Stream: each Write is passed unchanged to
 * ZipWriter.WriteItemData, so all handling of the bytes is left to the writer. Length, Position,
 * Seek, SetLength and Read throw NotSupportedException. Flush does nothing, so a buffering layer
 * above can call it without effect.
 */
using System;
using System.IO;

namespace Xceed.Zip.ReaderWriter
{
  // A write-only stream into the data of the ZipWriter's current item.
  internal class ItemDataStreamWriter : Stream
  {
    public ItemDataStreamWriter( ZipWriter zipWriter )
    {
      m_zipWriter = zipWriter;
    }

    public override bool CanRead
    {
      get { return false; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return true; }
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
      throw new NotSupportedException();
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_zipWriter.WriteItemData( buffer, offset, count );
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

    private ZipWriter m_zipWriter;
  }
}
