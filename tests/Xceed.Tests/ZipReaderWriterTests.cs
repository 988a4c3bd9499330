/*
 * Exercises the streaming ZipReader and ZipWriter over streams that cannot seek, and cross-checks
 * them against ZipArchive and System.IO.Compression. Write builds an archive in memory from name,
 * method and data tuples. ReadAll walks any archive's bytes header by header until
 * ReadItemLocalHeader returns null, then requires an end header, so most tests compare two
 * dictionaries of name to bytes. The remaining tests cover sizes kept in local headers, decoders
 * that must stop at the end of their own data, encrypted items and the InvalidPassword event,
 * queued multithreaded writing, byte progression events and the errors raised for bad input.
 */
using System.Text;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Zip.ReaderWriter;
using Xunit;
using SioZipArchive = System.IO.Compression.ZipArchive;
using SioZipArchiveMode = System.IO.Compression.ZipArchiveMode;

namespace Xceed.Tests;

public class ZipReaderWriterTests : Licensed
{
  // A stream that only goes forward, as a network stream does.
  private class ForwardOnlyStream : Stream
  {
    /// <summary>
    /// Reads and writes pass straight to the inner stream. CanSeek is false, and Length, Position,
    /// Seek and SetLength throw, so any code path that tries to seek or measure fails here instead
    /// of quietly succeeding on the MemoryStream underneath.
    /// </summary>
    public ForwardOnlyStream( Stream inner ) { m_inner = inner; }
    public override bool CanRead => m_inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => m_inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => m_inner.Flush();
    public override int Read( byte[] buffer, int offset, int count ) => m_inner.Read( buffer, offset, count );
    public override void Write( byte[] buffer, int offset, int count ) => m_inner.Write( buffer, offset, count );
    public override long Seek( long offset, SeekOrigin origin ) => throw new NotSupportedException();
    public override void SetLength( long value ) => throw new NotSupportedException();
    private readonly Stream m_inner;
  }

  private static byte[] Data( int seed, int length )
  {
    // Text-like data that compresses, with some variation.
    var random = new Random( seed );
    var builder = new StringBuilder();
    while( builder.Length < length )
      builder.Append( "line " ).Append( random.Next( 1000 ) ).Append( " of the item data\n" );
    return Encoding.ASCII.GetBytes( builder.ToString( 0, length ) );
  }

  /// <summary>
  /// When a reader is passed in to carry event handlers, the password argument goes unused and that
  /// reader is still disposed here. Leading '/' or '\' are trimmed so the keys match the names
  /// given to Write, and a duplicate name would make Add throw.
  /// </summary>
  private static Dictionary<string, byte[]> ReadAll( byte[] zip, string password = "", ZipReader reader = null )
  {
    var result = new Dictionary<string, byte[]>();
    reader ??= new ZipReader( new ForwardOnlyStream( new MemoryStream( zip ) ), password );
    using( reader )
    {
      ZipItemLocalHeader header;
      // A null header ends the items. ReadItemData is called for each header before the next
      // ReadItemLocalHeader, consuming that item's data from the forward-only stream.
      while( ( header = reader.ReadItemLocalHeader() ) != null )
      {
        var data = new MemoryStream();
        reader.ReadItemData( data );
        result.Add( header.FileName.TrimStart( '/', '\\' ), data.ToArray() );
      }
      // A non-null end header shows that the archive's ending was reached after the last item.
      Assert.NotNull( reader.ReadEndHeader() );
    }
    return result;
  }

  /// <summary>
  /// setup runs before the first header is written, which is where tests attach events. A null
  /// comment passes a null end header to CloseZipFile rather than an empty comment.
  /// </summary>
  private static byte[] Write( IEnumerable<(string name, CompressionMethod method, byte[] data)> items, string comment = null, Action<ZipWriter> setup = null )
  {
    var output = new MemoryStream();
    using( var writer = new ZipWriter( new ForwardOnlyStream( output ) ) )
    {
      setup?.Invoke( writer );
      foreach( var item in items )
      {
        writer.WriteItemLocalHeader( new ZipItemLocalHeader( item.name, item.method, CompressionLevel.Normal ) );
        writer.WriteItemData( item.data );
      }
      writer.CloseZipFile( comment == null ? null : new ZipEndHeader( comment ) );
    }
    return output.ToArray();
  }

  /// <summary>
  /// Holds one item per compression method, one of them under a folder. Other tests pick items by
  /// index: 0 is Stored with 3000 bytes, 1 is Deflated with 50000 and 2 is Deflated64 with 70000.
  /// </summary>
  private static readonly (string name, CompressionMethod method, byte[] data)[] Items =
  {
    ( "stored.txt", CompressionMethod.Stored, Data( 1, 3000 ) ),
    ( "deflated.txt", CompressionMethod.Deflated, Data( 2, 50000 ) ),
    ( "folder/deflated64.txt", CompressionMethod.Deflated64, Data( 3, 70000 ) ),
    ( "lzma.txt", CompressionMethod.LZMA, Data( 5, 20000 ) ),
  };

  [Fact]
  public void WriterToForwardOnlyStreamOpensInZipArchiveAndSystemIOCompression()
  {
    // The comment holds a non-ASCII character, so System.IO.Compression must decode it back to the
    // same string.
    byte[] zip = Write( Items, "the archive comment: été" );

    using( var sio = new SioZipArchive( new MemoryStream( zip ), SioZipArchiveMode.Read ) )
    {
      Assert.Equal( "the archive comment: été", sio.Comment );
      Assert.Equal( Items.Select( i => i.name ), sio.Entries.Select( e => e.FullName ) );
      // The filter relies on the enum's numeric order to choose the items whose contents
      // System.IO.Compression reads; the names of all items are already compared above.
      foreach( var item in Items.Where( i => i.method <= CompressionMethod.Deflated64 ) )
      {
        var data = new MemoryStream();
        using( Stream entry = sio.GetEntry( item.name ).Open() )
          entry.CopyTo( data );
        Assert.Equal( item.data, data.ToArray() );
      }
    }

    // ZipArchive reads through a DiskFile, so the bytes go to a uniquely named temp file that the
    // finally block deletes.
    string path = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".zip" );
    try
    {
      File.WriteAllBytes( path, zip );
      var archive = new ZipArchive( new DiskFile( path ) );
      AbstractFile[] files = archive.GetFiles( true );
      Assert.Equal( Items.Length, files.Length );
      foreach( var item in Items )
      {
        // Full names are normalized to '/' without a leading slash so each archive file matches
        // exactly one written name.
        AbstractFile file = files.Single( f => f.FullName.Replace( '\\', '/' ).TrimStart( '/' ) == item.name );
        var data = new MemoryStream();
        using( Stream stream = file.OpenRead() )
          stream.CopyTo( data );
        Assert.Equal( item.data, data.ToArray() );
      }
    }
    finally
    {
      File.Delete( path );
    }
  }

  [Fact]
  public void ReaderFromForwardOnlyStreamReadsSystemIOCompressionZipWithDataDescriptors()
  {
    // The items are a 40000-byte one, a tiny one and an empty one, so the reader has to find each
    // item's end after its data.
    var expected = new Dictionary<string, byte[]> { { "one.txt", Data( 6, 40000 ) }, { "dir/two.txt", Data( 7, 100 ) }, { "empty.txt", new byte[ 0 ] } };
    var output = new MemoryStream();
    // A forward-only output makes System.IO.Compression write data descriptors.
    using( var sio = new SioZipArchive( new ForwardOnlyStream( output ), SioZipArchiveMode.Create ) )
    {
      sio.CreateEntry( "dir/" );
      foreach( var pair in expected )
        using( Stream entry = sio.CreateEntry( pair.Key ).Open() )
          entry.Write( pair.Value );
    }

    Assert.Equal( expected, ReadAll( output.ToArray() ) );
  }

  [Fact]
  public void ReaderFromForwardOnlyStreamReadsZipArchiveZip()
  {
    string path = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".zip" );
    try
    {
      // Each item is written through ZippedFile.OpenWrite into a disk archive; the whole file is
      // then read back through the forward-only reader.
      var archive = new ZipArchive( new DiskFile( path ) );
      foreach( var item in Items )
      {
        var file = ( ZippedFile )archive.GetFile( item.name );
        file.Create();
        using( Stream stream = file.OpenWrite( true, item.method, CompressionLevel.Normal, "" ) )
          stream.Write( item.data );
      }

      Assert.Equal( Items.ToDictionary( i => i.name, i => i.data ), ReadAll( File.ReadAllBytes( path ) ) );
    }
    finally
    {
      File.Delete( path );
    }
  }

  // A Stored item written with its size keeps it in the local header, where a forward-only reader finds its end.
  [Fact]
  public void StoredItemWrittenWithItsSizeReadsBackAndOneWithoutIsRefused()
  {
    var output = new MemoryStream();
    using( var writer = new ZipWriter( new ForwardOnlyStream( output ) ) )
    {
      writer.WriteItemLocalHeader( new ZipItemLocalHeader( "stored.bin", CompressionMethod.Stored, CompressionLevel.Normal ) { UncompressedSize = Items[ 0 ].data.Length } );
      writer.WriteItemData( Items[ 0 ].data );
      writer.CloseZipFile();
    }

    Assert.Equal( Items[ 0 ].data, ReadAll( output.ToArray() )[ "stored.bin" ] );
    // Write sets no size, so the same Stored item read forward-only must be refused with
    // ZipReaderException.
    Assert.Throws<ZipReaderException>( () => ReadAll( Write( Items.Take( 1 ) ) ) );
  }

  [Theory]
  [InlineData( CompressionMethod.LZMA )]
  [InlineData( CompressionMethod.PPMd )]
  public void ReaderReadsItemsOfUnknownSizeFollowedByMoreThanTheSlidingWindow( CompressionMethod method )
  {
    // With no sizes before the data, the decoder must stop at the end of its data, not at the end of the input.
    var noise = new byte[ 1500000 ];
    // 1500000 random bytes barely compress. Each item of the tested method is therefore followed
    // by far more input than its own data, and the large item is the first 560000 of those bytes.
    new Random( 8 ).NextBytes( noise );
    var items = new (string name, CompressionMethod method, byte[] data)[]
    {
      ( "small", method, Data( 9, 20000 ) ),
      ( "noise.bin", CompressionMethod.Deflated, noise ),
      ( "large", method, noise[ ..560000 ] ),
      ( "tail.bin", CompressionMethod.Deflated, noise ),
    };

    Assert.Equal( items.ToDictionary( i => i.name, i => i.data ), ReadAll( Write( items ) ) );
  }

  /// <summary>
  /// Writes four encrypted items: Deflated and Stored with each method. The traditional ones use
  /// "first" and the AES ones "second"; the handler in the next test picks passwords by that
  /// pairing.
  /// </summary>
  private static byte[] WriteEncrypted()
  {
    var output = new MemoryStream();
    using( var writer = new ZipWriter( new ForwardOnlyStream( output ) ) )
    {
      writer.WriteItemLocalHeader( new ZipItemLocalHeader( "zcrypt.txt", CompressionMethod.Deflated, CompressionLevel.Normal, EncryptionMethod.Compatible, "first" ) );
      writer.WriteItemData( Items[ 1 ].data );
      writer.WriteItemLocalHeader( new ZipItemLocalHeader( "aes.txt", CompressionMethod.Deflated, CompressionLevel.Normal, EncryptionMethod.WinZipAes, "second" ) );
      writer.WriteItemData( Items[ 2 ].data );
      // Stored items of known size: the local header's compressed size counts the encryption overhead.
      foreach( var ( name, method, password ) in new[] { ( "stored-zcrypt.txt", EncryptionMethod.Compatible, "first" ), ( "stored-aes.txt", EncryptionMethod.WinZipAes, "second" ) } )
      {
        writer.WriteItemLocalHeader( new ZipItemLocalHeader( name, CompressionMethod.Stored, CompressionLevel.Normal, method, password ) { UncompressedSize = Items[ 0 ].data.Length } );
        writer.WriteItemData( Items[ 0 ].data );
      }
      writer.CloseZipFile();
    }
    return output.ToArray();
  }

  [Fact]
  public void EncryptedItemsReadBackAndInvalidPasswordHandlerSuppliesTheRightOne()
  {
    // Without a handler's answer the reader gives up on the item. (A traditional encryption header
    // accepts a wrong password once in 256 times; such an archive is written again.)
    byte[] zip;
    Exception refused;
    do
    {
      // The archive is rewritten until reading with "wrong" fails on the first item with the
      // password message, so the handler test below starts from an archive that refuses the wrong
      // password there.
      zip = WriteEncrypted();
      refused = Record.Exception( () => ReadAll( zip, "wrong" ) );
    }
    while( !( refused is ZipReaderException ) || !refused.Message.StartsWith( "Password exception for item" ) );

    var asked = new List<string>();
    // The reader starts with the wrong password. The final check on asked shows the handler was
    // raised exactly once per item, in archive order.
    var reader = new ZipReader( new ForwardOnlyStream( new MemoryStream( zip ) ), "wrong" );
    reader.InvalidPassword += ( sender, e ) =>
    {
      asked.Add( e.ZipItemLocalHeader.FileName.TrimStart( '/', '\\' ) );
      // asked[^1] is the name just added: names containing "aes" get "second", all others "first".
      e.NewPassword = asked[ ^1 ].Contains( "aes" ) ? "second" : "first";
    };

    var read = ReadAll( zip, reader: reader );
    Assert.Equal( Items[ 1 ].data, read[ "zcrypt.txt" ] );
    Assert.Equal( Items[ 2 ].data, read[ "aes.txt" ] );
    Assert.Equal( Items[ 0 ].data, read[ "stored-zcrypt.txt" ] );
    Assert.Equal( Items[ 0 ].data, read[ "stored-aes.txt" ] );
    Assert.Equal( new[] { "zcrypt.txt", "aes.txt", "stored-zcrypt.txt", "stored-aes.txt" }, asked );
  }

  // BZip2 items are not handed to a thread: they are written in sequential mode, after the items before them.
  [Fact]
  public void QueueItemOnSeveralThreadsGivesTheSameItemsAsOneThread()
  {
    // Makes twelve items. Indices 2, 5, 8 and 11 use BZip2, the other even ones Deflated and the
    // other odd ones Deflated64. Sizes grow from 20000 by 15000 each, so item 11 has 185000 bytes.
    var items = Enumerable.Range( 0, 12 ).Select( i => ( name: "item" + i + ".txt", method: i % 3 == 2 ? CompressionMethod.BZip2 : i % 2 == 0 ? CompressionMethod.Deflated : CompressionMethod.Deflated64, data: Data( i, 20000 + i * 15000 ) ) ).ToArray();
    byte[] single = Write( items );

    var output = new MemoryStream();
    using( var writer = new ZipWriter( new ForwardOnlyStream( output ) ) )
    {
      // The queue callback gets each item's data back as userData and writes it through the
      // itemData writer it is handed.
      writer.NumThreads = 2;
      writer.MemoryPerThread = 1;
      foreach( var item in items )
        writer.QueueItem( new ZipItemLocalHeader( item.name, item.method, CompressionLevel.Normal ), item.data,
          ( zipWriter, header, userData, itemData ) => { itemData.WriteItemData( ( byte[] )userData ); return true; } );
      writer.CloseZipFile();
    }

    // ReadAll adds its keys in archive order, so the second check compares where items landed with
    // the order they were queued in.
    Assert.Equal( ReadAll( single ), ReadAll( output.ToArray() ) );
    Assert.Equal( items.Select( i => i.name ), ReadAll( output.ToArray() ).Keys );
  }

  [Fact]
  public void FileSystemCopyWithZipMultiThreadManagerGivesTheSameArchiveContent()
  {
    string folder = Path.Combine( Path.GetTempPath(), "mt" + Guid.NewGuid().ToString( "N" ) );
    try
    {
      Directory.CreateDirectory( Path.Combine( folder, "source", "sub" ) );
      // Makes sixteen files from 1000 to 301000 bytes; indices divisible by 3 (0, 3, …, 15) go
      // into sub.
      for( int i = 0; i < 16; i++ )
        File.WriteAllBytes( Path.Combine( folder, "source", i % 3 == 0 ? "sub" : "", "file" + i + ".txt" ), Data( i, 1000 + i * 20000 ) );

      var contents = new List<Dictionary<string, byte[]>>();
      // Zips the same source twice. The manager is created in both passes but assigned to the
      // archive only in the threaded one.
      foreach( bool threaded in new[] { false, true } )
      {
        string path = Path.Combine( folder, threaded + ".zip" );
        var archive = new ZipArchive( new DiskFile( path ) );
        using var manager = new ZipMultiThreadManager( 2 );
        if( threaded )
          archive.MultiThreadManager = manager;
        new DiskFolder( Path.Combine( folder, "source" ) ).CopyFilesTo( archive, true, true );
        contents.Add( ReadAll( File.ReadAllBytes( path ) ) );
      }

      Assert.Equal( 16, contents[ 0 ].Count );
      Assert.Equal( contents[ 0 ], contents[ 1 ] );

      // A list of items copied with the manager is written whole too: the queued items were never processed.
      string listPath = Path.Combine( folder, "list.zip" );
      var listArchive = new ZipArchive( new DiskFile( listPath ) );
      using var listManager = new ZipMultiThreadManager( 2 );
      listArchive.MultiThreadManager = listManager;
      // Directory.GetFiles is not recursive, so only the top-level files are listed and the
      // expected content is the first archive's entries without '/' in their names.
      var files = Directory.GetFiles( Path.Combine( folder, "source" ) ).Select( f => ( FileSystemItem )new DiskFile( f ) ).ToList();
      new MultipleItemListFolder( files, false ).CopyFilesTo( listArchive, false, true );
      Assert.Equal( contents[ 0 ].Where( pair => !pair.Key.Contains( '/' ) ).ToDictionary(), ReadAll( File.ReadAllBytes( listPath ) ) );

      // Two threads of the most memory need more than one array holds: the manager takes fewer blocks instead of throwing.
      using( var large = new ZipMultiThreadManager( 2, 1 << 30 ) )
        Assert.Equal( 2, large.NumThreads );
    }
    finally
    {
      Directory.Delete( folder, true );
    }
  }

  [Fact]
  public void ByteProgressionReportsTheProcessedBytes()
  {
    var written = new List<long>();
    // Writes only the Deflated item; the last BytesProcessed reported for it must equal its
    // uncompressed length of 50000.
    byte[] zip = Write( Items.Skip( 1 ).Take( 1 ), setup: writer => writer.ByteProgression += ( sender, e ) =>
    {
      if( e.ZipItemLocalHeader.FileName.EndsWith( "deflated.txt" ) )
        written.Add( e.BytesProcessed );
    } );
    Assert.Equal( Items[ 1 ].data.Length, written.Last() );

    var read = new List<(long, long)>();
    // Unlike the default in ReadAll, this reader gets a seekable MemoryStream.
    var reader = new ZipReader( new MemoryStream( zip ) );
    reader.ByteProgression += ( sender, e ) =>
    {
      if( e.ZipItemLocalHeader.FileName.EndsWith( "deflated.txt" ) )
        read.Add( ( e.BytesProcessed, e.BytesToProcess ) );
    };
    ReadAll( zip, reader: reader );
    Assert.True( read.Count > 1 );
    Assert.Equal( Items[ 1 ].data.Length, read.Last().Item1 );
    // Compares each report with the next one, so BytesProcessed never decreases.
    Assert.True( read.Zip( read.Skip( 1 ) ).All( p => p.First.Item1 <= p.Second.Item1 ) );
  }

  [Fact]
  public void NotAZipGivesInvalidZipStructureException()
  {
    var reader = new ZipReader( new ForwardOnlyStream( new MemoryStream( Encoding.ASCII.GetBytes( "this is not a zip file at all" ) ) ) );
    Assert.Throws<Xceed.Zip.ReaderWriter.InvalidZipStructureException>( () => reader.ReadItemLocalHeader() );
  }

  [Fact]
  public void WrongChecksumInDataDescriptorGivesTheChecksumError()
  {
    byte[] zip = Write( Items.Skip( 1 ).Take( 1 ) );
    // 0x08074B50 is the ZIP data descriptor signature, and the four bytes after it are the CRC-32.
    // Flipping one of them leaves the data intact but its checksum wrong.
    int descriptor = Enumerable.Range( 0, zip.Length - 4 ).First( i => BitConverter.ToUInt32( zip, i ) == 0x08074B50 );
    zip[ descriptor + 4 ] ^= 0xFF;
    var exception = Assert.Throws<ZipReaderException>( () => ReadAll( zip ) );
    Assert.Contains( "CRC", exception.Message );
  }

  [Fact]
  public void FolderItemCannotHaveData()
  {
    using var writer = new ZipWriter( new MemoryStream() );
    // A name ending in '/' makes a folder header; writing even one byte after it must throw
    // ZipWriterException.
    writer.WriteItemLocalHeader( new ZipItemLocalHeader( "folder/" ) );
    Assert.Throws<ZipWriterException>( () => writer.WriteItemData( new byte[] { 1 } ) );
  }
}
