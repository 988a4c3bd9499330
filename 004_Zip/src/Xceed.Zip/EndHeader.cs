/*
 * Holds the end-of-central-directory values of a zip archive and converts them to and from three
 * layouts: the classic end record, the Zip64 end record and the Zip64 locator. The read methods
 * start after a signature and fill the shared fields, widening classic 16- and 32-bit values into
 * the larger Zip64 types. The write methods build byte arrays in a MemoryStream, and their Stream
 * overloads hand the bytes to the ISpannedStream found in the stack through WriteNoBreak.
 * Zip64Format decides whether the locator comes before the classic record, while the Zip64 record
 * has its own write call.
 */
using System;
using System.IO;
using System.Text;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  internal sealed class EndHeader
  {
    public const uint Zip64Signature = 0x06064B50; // Indicates beginning of the Zip64 End of the central directory record
    public const uint Zip64LocatorSignature = 0x07064B50; // Zip64 end of central directory record locator.
    public const uint Signature = 0x06054B50; // End of the central directory record

    public EndHeader()
    {
    }

    /// <summary>
    /// Only the comment is copied; disk numbers, counts and offsets start fresh, with the disk
    /// number at uint.MaxValue.
    /// </summary>
    public EndHeader( EndHeader original )
    {
      if( original != null )
      {
        this.ZipComment = original.ZipComment;
      }
    }

    public EndHeader( System.IO.BinaryReader reader )
    {
      this.ReadFromStream( reader );
    }

    public uint DiskNumber
    {
      get
      {
        return m_currentDiskNumber;
      }
      set
      {
        m_currentDiskNumber = value;
      }
    }

    public long Offset
    {
      get
      {
        return m_currentOffset;
      }
      set
      {
        m_currentOffset = value;
      }
    }

    public uint CentralDiskNumber
    {
      get
      {
        return m_centralDiskNumber;
      }
      set
      {
        m_centralDiskNumber = value;
      }
    }

    public ulong CentralHeadersCurrentDisk
    {
      get
      {
        return m_nbCentralOnCurrDisk;
      }
      set
      {
        m_nbCentralOnCurrDisk = value;
      }
    }

    public ulong CentralHeadersTotal
    {
      get
      {
        return m_nbCentralHeaders;
      }
      set
      {
        m_nbCentralHeaders = value;
      }
    }

    public ulong CentralDirectorySize
    {
      get
      {
        return m_centralDirSize;
      }
      set
      {
        m_centralDirSize = value;
      }
    }

    public long CentralDirectoryOffset
    {
      get
      {
        return m_centralDirOffset;
      }
      set
      {
        m_centralDirOffset = value;
      }
    }

    public string ZipComment
    {
      get
      {
        return m_zipComment;
      }

      set
      {
        // The limit counts bytes under Encoding.Default, because the stored length is a ushort;
        // the cached length below is what WriteToStream writes before those same bytes.
        if( System.Text.Encoding.Default.GetByteCount( value ) > 65535 )
          throw new System.ArgumentException( "The zip comment can not exceed 65535 characters." );

        m_zipCommentLength = (ushort)System.Text.Encoding.Default.GetByteCount( value );
        m_zipComment = value;
      }
    }

    public bool Zip64Format
    {
      get
      {
        // Reaching any threshold, not only going past it, selects Zip64, e.g. 70000 entries (or
        // exactly 65535) sets it.
        return ( m_currentDiskNumber >= 0xFFFF || m_centralDiskNumber >= 0xFFFF || m_nbCentralOnCurrDisk >= 0xFFFF || m_nbCentralHeaders >= 0xFFFF || m_centralDirSize >= 0xFFFFFFFF || m_centralDirOffset >= 0xFFFFFFFF );
      }
    }

    public uint Zip64EndHeaderDiskNumber
    {
      get
      {
        return m_zip64EndHeaderDisk;
      }
      set
      {
        m_zip64EndHeaderDisk = value;
      }
    }

    public long Zip64EndHeaderOffset
    {
      get
      {
        return m_zip64EndHeaderOffset;
      }
      set
      {
        m_zip64EndHeaderOffset = value;
      }
    }

    public void ReadFromStream( BinaryReader reader )
    {
      if( reader == null )
        throw new System.ArgumentNullException( "reader" );

      // Offset records where the reader stood when the call began.
      m_currentOffset = reader.BaseStream.Position;

      m_currentDiskNumber = reader.ReadUInt16();
      m_centralDiskNumber = reader.ReadUInt16();
      m_nbCentralOnCurrDisk = reader.ReadUInt16();
      m_nbCentralHeaders = reader.ReadUInt16();
      m_centralDirSize = reader.ReadUInt32();
      m_centralDirOffset = reader.ReadUInt32();

      m_zipCommentLength = reader.ReadUInt16();
      // A zero length leaves the previous comment as it was (empty by default); a short read of
      // the comment raises EndOfStreamException.
      if( m_zipCommentLength > 0 )
      {
        byte[] chars = reader.ReadBytes( m_zipCommentLength );
        if( chars.Length != m_zipCommentLength )
          throw new System.IO.EndOfStreamException( "Unexpected end of stream while reading an ending header from a zip file." );

        m_zipComment = System.Text.Encoding.Default.GetString( chars, 0, chars.Length );
      }
    }

    public void ReadZip64EndHeader( BinaryReader reader )
    {
      if( reader == null )
        throw new System.ArgumentNullException( "reader" );

      m_currentOffset = reader.BaseStream.Position;

      UInt64 recordSize = reader.ReadUInt64(); // Size of zip64 end of central directory record
      UInt16 versionMadeBy = reader.ReadUInt16();  // Verison made by
      UInt16 versionNeeded = reader.ReadUInt16(); // Version needed to extract.

      m_currentDiskNumber = reader.ReadUInt32();
      m_centralDiskNumber = reader.ReadUInt32();
      m_nbCentralOnCurrDisk = reader.ReadUInt64();
      m_nbCentralHeaders = reader.ReadUInt64();
      m_centralDirSize = reader.ReadUInt64();
      m_centralDirOffset = (long)reader.ReadUInt64();
    }

    public void ReadZip64EndLocator( BinaryReader reader )
    {
      if( reader == null )
        throw new System.ArgumentNullException( "reader" );

      // The locator holds the disk of the Zip64 record, that record's offset, and the total number
      // of disks.
      m_zip64EndHeaderDisk = reader.ReadUInt32();
      m_zip64EndHeaderOffset = (long)reader.ReadUInt64();
      m_currentDiskNumber = reader.ReadUInt32();

      // Stores total number of disk on disk, not disk number.
      if( m_currentDiskNumber > 0 )
        --m_currentDiskNumber;
    }

    /// <summary>
    /// With Zip64, a 20-byte locator comes first, then the 22-byte classic record followed by the
    /// comment bytes.
    /// </summary>
    public byte[] WriteToStream()
    {
      MemoryStream memoryStream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter( memoryStream );

      try
      {
        if( this.Zip64Format == true )
        {
          writer.Write( EndHeader.Zip64LocatorSignature );
          writer.Write( this.Zip64EndHeaderDiskNumber );
          writer.Write( (ulong)this.Zip64EndHeaderOffset );

          // The C# write class WILL CONVER 4294967296 into short if it can... So I safe guard with a uint write.
          writer.Write( this.DiskNumber + 1 );
        }

        writer.Write( EndHeader.Signature );
        writer.Write( ItemHeader.SafeUInt16( m_currentDiskNumber ) );
        writer.Write( ItemHeader.SafeUInt16( m_centralDiskNumber ) );
        writer.Write( ItemHeader.SafeUInt16( m_nbCentralOnCurrDisk ) );
        writer.Write( ItemHeader.SafeUInt16( m_nbCentralHeaders ) );
        writer.Write( ItemHeader.SafeUInt32( m_centralDirSize ) );
        writer.Write( ItemHeader.SafeUInt32( m_centralDirOffset ) );
        // The length is only set by the ZipComment setter or by ReadFromStream, so it matches the
        // Encoding.Default bytes written next.
        writer.Write( m_zipCommentLength );
        if( m_zipCommentLength > 0 )
        {
          writer.Write( System.Text.Encoding.Default.GetBytes( m_zipComment ) );
        }
      }
      finally
      {
        // Closing the writer also closes the MemoryStream, but ToArray still works on a closed
        // MemoryStream.
        writer.Close();
      }

      return memoryStream.ToArray();
    }

    public void WriteToStream( System.IO.Stream stream )
    {
      // The header is built first and then passed as one buffer to WriteNoBreak, together with the
      // outer stream; a stack without an ISpannedStream is rejected.
      ISpannedStream zipStream = Xceed.Utils.Streams.PassThroughStream.Find<ISpannedStream>( stream );
      if( zipStream == null )
        throw new System.ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      byte[] header = this.WriteToStream();
      zipStream.WriteNoBreak( stream, header, 0, header.Length );
    }

    public byte[] WriteZip64EndHeader()
    {
      MemoryStream memoryStream = new MemoryStream();
      BinaryWriter writer = new BinaryWriter( memoryStream );

      try
      {
        writer.Write( EndHeader.Zip64Signature );
        writer.Write( (ulong)44 ); // Memory needed for remaining data (56 bytes total size - 12 = 44)
        // The fields after the size field add up to 2 + 2 + 4 + 4 + 8 + 8 + 8 + 8 = 44 bytes.
        writer.Write( (ushort)45 ); // Zip Creator Version 4.10 is the standard for zip64
        writer.Write( (ushort)45 ); // Zip Version needed to extract 4.10 is the standard for zip64

        writer.Write( this.DiskNumber ); //Current disk number
        writer.Write( this.CentralDiskNumber ); //Central dir disk number
        writer.Write( this.CentralHeadersCurrentDisk );
        writer.Write( this.CentralHeadersTotal );
        writer.Write( this.CentralDirectorySize );
        writer.Write( (ulong)this.CentralDirectoryOffset );
      }
      finally
      {
        writer.Close();
      }

      return memoryStream.ToArray();
    }

    public void WriteZip64EndHeader( System.IO.Stream stream )
    {
      ISpannedStream zipStream = Xceed.Utils.Streams.PassThroughStream.Find<ISpannedStream>( stream );
      if( zipStream == null )
        throw new System.ArgumentException( "stream must contain a ISpannedStream somewhere in the stack" );

      byte[] header = this.WriteZip64EndHeader();
      zipStream.WriteNoBreak( stream, header, 0, header.Length );
    }

    private long m_currentOffset;
    /// <summary>
    /// Starting at uint.MaxValue makes Zip64Format true until a disk number is set or read.
    /// </summary>
    private uint m_currentDiskNumber = uint.MaxValue;
    private uint m_centralDiskNumber;
    private ulong m_nbCentralOnCurrDisk;
    private ulong m_nbCentralHeaders;
    private ulong m_centralDirSize;
    private long m_centralDirOffset;
    private ushort m_zipCommentLength;
    private string m_zipComment = string.Empty;
    private uint m_zip64EndHeaderDisk;
    private long m_zip64EndHeaderOffset;
  }
}
