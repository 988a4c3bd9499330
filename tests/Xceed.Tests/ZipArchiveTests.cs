using System.Text;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;
using SysZip = System.IO.Compression;

namespace Xceed.Tests;

// Xceed.Zip: a zip file as a folder (ZipArchive, ZippedFolder, ZippedFile), checked against System.IO.Compression.
public class ZipArchiveTests : TempFolderTests
{
  private string TempPath( string name )
  {
    return Path.Combine( m_temp, name );
  }

  private static void Write( AbstractFile file, byte[] data )
  {
    using( Stream stream = file.CreateWrite() )
      stream.Write( data, 0, data.Length );
  }

  private static byte[] ReadBytes( AbstractFile file )
  {
    using( Stream stream = file.OpenRead() )
    using( MemoryStream memory = new MemoryStream() )
    {
      stream.CopyTo( memory );
      return memory.ToArray();
    }
  }

  private static byte[] Data( int size, int seed )
  {
    byte[] data = new byte[ size ];
    Random random = new Random( seed );
    for( int i = 0; i < size; i++ )
      data[ i ] = ( byte )( ( i % 97 ) < 60 ? 'a' + ( i % 7 ) : random.Next( 256 ) );
    return data;
  }

  private Dictionary<string, byte[]> MakeSourceTree()
  {
    var files = new Dictionary<string, byte[]>
    {
      [ "a.txt" ] = Data( 1000, 1 ),
      [ "b.bin" ] = Data( 70000, 2 ),
      [ "sub/c.txt" ] = Data( 10, 3 ),
      [ "sub/deep/d.txt" ] = Data( 0, 4 ),
      [ "sub/skip.log" ] = Data( 50, 5 ),
    };

    foreach( var pair in files )
    {
      string path = TempPath( Path.Combine( "src", pair.Key ) );
      Directory.CreateDirectory( Path.GetDirectoryName( path ) );
      File.WriteAllBytes( path, pair.Value );
    }

    return files;
  }

  [Fact]
  public void CopyFilesToZipArchiveMakesAZipThatSystemIOCompressionReads()
  {
    var files = MakeSourceTree();
    string zipPath = TempPath( "create.zip" );

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    new DiskFolder( TempPath( "src" ) ).CopyFilesTo( archive, true, true, "*.txt|*.bin" );

    using( SysZip.ZipArchive zip = SysZip.ZipFile.OpenRead( zipPath ) )
    {
      var entries = zip.Entries.Where( e => !e.FullName.EndsWith( "/" ) ).ToDictionary( e => e.FullName );
      Assert.Equal( files.Keys.Where( k => !k.EndsWith( ".log" ) ).OrderBy( k => k ), entries.Keys.OrderBy( k => k ) );

      foreach( var entry in entries.Values )
      {
        using( Stream stream = entry.Open() )
        using( MemoryStream memory = new MemoryStream() )
        {
          stream.CopyTo( memory );
          Assert.Equal( files[ entry.FullName ], memory.ToArray() );
        }
      }
    }
  }

  [Fact]
  public void ZipWrittenBySystemIOCompressionIsListedAndExtracted()
  {
    var files = MakeSourceTree();
    string zipPath = TempPath( "read.zip" );
    DateTime stamp = new DateTime( 2020, 5, 17, 10, 30, 20 );

    using( SysZip.ZipArchive zip = SysZip.ZipFile.Open( zipPath, SysZip.ZipArchiveMode.Create ) )
    {
      foreach( var pair in files )
      {
        var entry = zip.CreateEntry( pair.Key );
        entry.LastWriteTime = stamp;
        using( Stream stream = entry.Open() )
          stream.Write( pair.Value, 0, pair.Value.Length );
      }
    }

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );

    AbstractFile[] zipped = archive.GetFiles( true );
    Assert.Equal( files.Keys.Select( k => "/" + k ).OrderBy( k => k ), zipped.Select( f => f.FullName.Replace( '\\', '/' ) ).OrderBy( k => k ) );
    Assert.Equal( new[] { "deep", "sub" }, archive.GetFolders( true ).Select( f => f.Name ).OrderBy( n => n ) );

    foreach( AbstractFile file in zipped )
    {
      byte[] expected = files[ file.FullName.Replace( '\\', '/' ).TrimStart( '/' ) ];
      Assert.Equal( expected.Length, file.Size );
      Assert.Equal( stamp, file.LastWriteDateTime );
      Assert.Equal( expected, ReadBytes( file ) );
    }

    DiskFolder disk = new DiskFolder( TempPath( "out" ) );
    MemoryFolder memory = new MemoryFolder();
    // Into a folder that does not exist yet: the archive, a root folder, was refused as the source of its properties.
    archive.CopyItemsTo( disk, true, true );
    archive.CopyFilesTo( memory, true, true );

    foreach( var pair in files )
    {
      Assert.Equal( pair.Value, File.ReadAllBytes( TempPath( Path.Combine( "out", pair.Key ) ) ) );
      Assert.Equal( pair.Value, ReadBytes( memory.GetFile( pair.Key ) ) );
    }
  }

  private static Dictionary<string, byte[]> ReadWithSystemIOCompression( string zipPath )
  {
    using( SysZip.ZipArchive zip = SysZip.ZipFile.OpenRead( zipPath ) )
    {
      var result = new Dictionary<string, byte[]>();
      foreach( var entry in zip.Entries.Where( e => !e.FullName.EndsWith( "/" ) ) )
      {
        using( Stream stream = entry.Open() )
        using( MemoryStream memory = new MemoryStream() )
        {
          stream.CopyTo( memory );
          result.Add( entry.FullName, memory.ToArray() );
        }
      }
      return result;
    }
  }

  [Fact]
  public void UpdatesAddDeleteMoveAndRenameItemsAndBatchIntoOneRewrite()
  {
    string zipPath = TempPath( "update.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    Write( archive.GetFile( "keep.txt" ), Data( 100, 1 ) );
    Write( archive.GetFile( "gone.txt" ), Data( 100, 2 ) );
    Write( archive.GetFolder( "dir" ).GetFile( "moved.txt" ), Data( 100, 3 ) );
    Write( archive.GetFile( "renamed.txt" ), Data( 100, 4 ) );

    // Inside a batch the changes are kept by the archive and EndUpdate writes them.
    archive.BeginUpdate();
    Write( archive.GetFile( "added.txt" ), Data( 5000, 5 ) );
    archive.GetFile( "gone.txt" ).Delete();
    archive.GetFolder( "dir" ).GetFile( "moved.txt" ).MoveTo( archive.GetFolder( "other" ), true );
    archive.GetFile( "renamed.txt" ).Name = "new name.txt";
    archive.EndUpdate();

    var entries = ReadWithSystemIOCompression( zipPath );
    Assert.Equal( new[] { "added.txt", "keep.txt", "new name.txt", "other/moved.txt" }, entries.Keys.OrderBy( k => k ) );
    Assert.Equal( Data( 100, 3 ), entries[ "other/moved.txt" ] );
    Assert.Equal( Data( 5000, 5 ), entries[ "added.txt" ] );

    ZipArchive reopened = new ZipArchive( new DiskFile( zipPath ) );
    using( new AutoBatchUpdate( reopened ) )
    {
      reopened.GetFile( "keep.txt" ).CopyTo( reopened.GetFolder( "other" ), true );
      reopened.GetFile( "added.txt" ).Delete();
    }

    Assert.Equal( new[] { "/keep.txt", "/new name.txt", "/other/keep.txt", "/other/moved.txt" },
      new ZipArchive( new DiskFile( zipPath ) ).GetFiles( true ).Select( f => f.FullName.Replace( '\\', '/' ) ).OrderBy( n => n ) );
  }

  // A list of items moves whole: every other item was skipped, so one item of one or three never moved.
  [Theory]
  [InlineData( 1 )]
  [InlineData( 3 )]
  public void MultipleItemListFolderMovesEachItemOfTheList( int count )
  {
    string zipPath = TempPath( "list.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    var items = new List<FileSystemItem>();
    for( int i = 0; i < count; i++ )
    {
      Write( archive.GetFile( "f" + i + ".txt" ), Data( 100, i ) );
      items.Add( archive.GetFile( "f" + i + ".txt" ) );
    }

    new MultipleItemListFolder( items, false ).MoveFilesTo( new DiskFolder( TempPath( "moved" ) ), true, true );

    Assert.Equal( items.Select( i => i.Name ), Directory.GetFiles( TempPath( "moved" ) ).Select( Path.GetFileName ).OrderBy( n => n ) );
    Assert.Empty( new ZipArchive( new DiskFile( zipPath ) ).GetFiles( true ) );
  }

  [Theory]
  [InlineData( TextEncoding.Default, UnicodeUsagePolicy.Always, ExtraHeaders.Unicode )]
  [InlineData( TextEncoding.Default, UnicodeUsagePolicy.NonASCIIOnly, ExtraHeaders.None )]
  [InlineData( TextEncoding.Unicode, UnicodeUsagePolicy.Always, ExtraHeaders.None )]
  [InlineData( TextEncoding.Unicode, UnicodeUsagePolicy.NonASCIIOnly, ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp )]
  public void CommentsAndNonAsciiNamesReadBackAfterReopening( TextEncoding encoding, UnicodeUsagePolicy policy, ExtraHeaders extraHeaders )
  {
    string zipPath = TempPath( "text.zip" );
    const string name = "Ünïcødé ζήτα 名前.txt";
    const string comment = "Commentaire du fichier: été ✓";

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.DefaultTextEncoding = encoding;
    archive.DefaultUnicodeUsagePolicy = policy;
    using( new AutoBatchUpdate( archive ) )
    {
      ZippedFile file = ( ZippedFile )archive.GetFile( name );
      Write( file, Data( 300, 7 ) );
      file.ExtraHeaders = extraHeaders;
      file.Comment = comment;
      Write( archive.GetFile( "plain.txt" ), Data( 3, 8 ) );
      archive.Comment = "Archive comment: été";
    }

    ZipArchive reopened = new ZipArchive( new DiskFile( zipPath ) );
    Assert.Equal( "Archive comment: été", reopened.Comment );
    ZippedFile read = ( ZippedFile )reopened.GetFile( name );
    Assert.True( read.Exists );
    Assert.Equal( comment, read.Comment );
    Assert.Equal( Data( 300, 7 ), ReadBytes( read ) );
    Assert.Equal( extraHeaders & ( ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ), read.ExtraHeaders & ( ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ) );

    // With the UTF-8 flag, any other zip reader finds the name too.
    if( encoding == TextEncoding.Unicode )
      Assert.Contains( name, ReadWithSystemIOCompression( zipPath ).Keys );
  }

  [Fact]
  public void ArchiveCommentOverTheZipLimitInBytesIsRefusedAndTheArchiveStaysWhole()
  {
    string zipPath = TempPath( "long comment.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    Write( archive.GetFile( "keep.txt" ), Data( 100, 1 ) );
    archive.Comment = "short";

    // 30000 characters, but 90000 bytes once encoded: the length field wrapped and the end record was lost.
    Assert.Throws<ArgumentException>( () => archive.Comment = new string( '€', 30000 ) );

    ZipArchive reopened = new ZipArchive( new DiskFile( zipPath ) );
    Assert.Equal( "short", reopened.Comment );
    Assert.Equal( Data( 100, 1 ), ReadBytes( reopened.GetFile( "keep.txt" ) ) );
  }

  [Fact]
  public void ExtraHeadersSetOnANewItemInABatchAndOnAnItemAlreadyInTheArchiveAreKept()
  {
    string zipPath = TempPath( "extra.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    Write( archive.GetFile( "keep.txt" ), Data( 100, 1 ) );
    Write( archive.GetFile( "old.txt" ), Data( 100, 2 ) );

    // The new item's header grows after it was written: it was updated in place over the data, and the archive was lost.
    archive.BeginUpdate();
    Write( archive.GetFile( "new.txt" ), Data( 100, 3 ) );
    ( ( ZippedFile )archive.GetFile( "new.txt" ) ).ExtraHeaders = ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp;
    archive.EndUpdate();

    // Outside a batch, on an item read from the archive, the change was dropped.
    ( ( ZippedFile )new ZipArchive( new DiskFile( zipPath ) ).GetFile( "old.txt" ) ).ExtraHeaders = ExtraHeaders.None;

    ZipArchive reopened = new ZipArchive( new DiskFile( zipPath ) );
    Assert.Equal( ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp, ( ( ZippedFile )reopened.GetFile( "new.txt" ) ).ExtraHeaders );
    Assert.Equal( ExtraHeaders.None, ( ( ZippedFile )reopened.GetFile( "old.txt" ) ).ExtraHeaders );
    var entries = ReadWithSystemIOCompression( zipPath );
    Assert.Equal( new[] { "keep.txt", "new.txt", "old.txt" }, entries.Keys.OrderBy( k => k ) );
    Assert.Equal( Data( 100, 1 ), entries[ "keep.txt" ] );
  }

  [Fact]
  public void DatesSetOnAZippedFileReadBackAfterReopening()
  {
    string zipPath = TempPath( "dates.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    ZippedFile file = ( ZippedFile )archive.GetFile( "dates.txt" );
    Write( file, Data( 100, 1 ) );

    // FileTimes holds both dates; ExtendedTimeStamp grows with each, so the header is no longer updated in place.
    file.ExtraHeaders = ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp;
    file.CreationDateTime = new DateTime( 2018, 3, 4, 5, 6, 8 );
    file.LastAccessDateTime = new DateTime( 2019, 1, 2, 3, 4, 6 );
    file.LastWriteDateTime = new DateTime( 2017, 2, 3, 4, 5, 6 );

    AbstractFile read = new ZipArchive( new DiskFile( zipPath ) ).GetFile( "dates.txt" );
    Assert.Equal( new DateTime( 2018, 3, 4, 5, 6, 8 ), read.CreationDateTime );
    Assert.Equal( new DateTime( 2019, 1, 2, 3, 4, 6 ), read.LastAccessDateTime );
    Assert.Equal( new DateTime( 2017, 2, 3, 4, 5, 6 ), read.LastWriteDateTime );
    Assert.Equal( Data( 100, 1 ), ReadBytes( read ) );
  }

  [Fact]
  public void ZipEventsReportProgressAndItemExceptionsCanBeIgnored()
  {
    MakeSourceTree();
    string zipPath = TempPath( "events.zip" );
    var building = new List<string>();
    var reading = new List<string>();
    long bytes = 0;

    ZipEvents events = new ZipEvents();
    events.BuildingZipItemProgression += ( sender, e ) => { if( e.CurrentItem != null ) building.Add( e.CurrentItem.FullName ); };
    events.BuildingZipByteProgression += ( sender, e ) => bytes = Math.Max( bytes, e.AllFilesBytes.Processed );
    events.ReadingZipItemProgression += ( sender, e ) => { if( e.CurrentItem != null ) reading.Add( e.CurrentItem.FullName ); };

    ZipArchive archive = new ZipArchive( events, null, new DiskFile( zipPath ) );
    new DiskFolder( TempPath( "src" ) ).CopyFilesTo( events, null, archive, true, true );
    // The item events name the zip file being built or read, once per item.
    Assert.Equal( Enumerable.Repeat( zipPath, 5 ), building );
    Assert.True( bytes > 0 );

    new ZipArchive( events, null, new DiskFile( zipPath ) ).GetFiles( true );
    Assert.NotEmpty( reading );
    Assert.All( reading, name => Assert.Equal( zipPath, name ) );

    // Copying over an existing file without replacing it raises ItemException; Ignore skips that file.
    var failed = new List<string>();
    events.ItemException += ( sender, e ) => { failed.Add( e.CurrentItem.Name ); e.Action = ItemExceptionAction.Ignore; };
    new DiskFolder( TempPath( "src" ) ).CopyFilesTo( events, null, archive, true, false );
    Assert.Contains( "a.txt", failed );

    // Rewriting the archive in a batch counts the items moved in the item total, not their bytes.
    var totals = new List<long>();
    events.BuildingZipItemProgression += ( sender, e ) => totals.Add( e.AllItems.Total );
    using( new AutoBatchUpdate( archive, events, null ) )
    {
      Write( archive.GetFile( "new.txt" ), Data( 100, 6 ) );
      archive.GetFile( "a.txt" ).Delete();
    }
    Assert.NotEmpty( totals );
    Assert.All( totals, total => Assert.InRange( total, 1, 100 ) );
  }

  [Fact]
  public void NotAZipCorruptDataAndMissingItemsRaiseTheirExceptions()
  {
    string notZip = TempPath( "not.zip" );
    File.WriteAllBytes( notZip, Data( 5000, 9 ) );
    Assert.Throws<InvalidZipStructureException>( () => new ZipArchive( new DiskFile( notZip ) ).GetFiles( true ) );

    string zipPath = TempPath( "crc.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    ZippedFile file = ( ZippedFile )archive.GetFile( "data.bin" );
    file.Create();
    using( Stream stream = file.OpenWrite( true, CompressionMethod.Stored, CompressionLevel.NoCompression, "" ) )
      stream.Write( Data( 1000, 10 ), 0, 1000 );

    // Flip one byte of the stored data: the item now fails its CRC check when read.
    byte[] bytes = File.ReadAllBytes( zipPath );
    int offset = 30 + "data.bin".Length + BitConverter.ToUInt16( bytes, 28 ) + 500;
    bytes[ offset ] ^= 0xff;
    File.WriteAllBytes( zipPath, bytes );

    ZippedFile corrupt = ( ZippedFile )new ZipArchive( new DiskFile( zipPath ) ).GetFile( "data.bin" );
    Assert.Throws<CompressionException>( () => ReadBytes( corrupt ) );

    Assert.Throws<ItemDoesNotExistException>( () => ReadBytes( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "missing.txt" ) ) );
  }

  // A zip file open for reading elsewhere cannot be read: listing it fails rather than showing an empty archive.
  [Fact]
  public void ZipFileThatIsOpenElsewhereIsNotListedAsEmpty()
  {
    string zipPath = TempPath( "busy.zip" );
    Write( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "a.txt" ), Data( 1000, 11 ) );
    AbstractFile memory = new MemoryFolder( "BUSY" + Guid.NewGuid().ToString( "N" ), "/" ).GetFile( "busy.zip" );
    Write( memory, File.ReadAllBytes( zipPath ) );

    using( Stream reader = memory.OpenRead() )
      Assert.Throws<FileSystemNotSupportedException>( () => new ZipArchive( memory ).GetFiles( true ) );
    Assert.Equal( "a.txt", Assert.Single( new ZipArchive( memory ).GetFiles( true ) ).Name );
  }

  // An unknown compression method is refused when the item is opened for writing, not when it is closed.
  [Fact]
  public void UnknownCompressionMethodIsRefusedAtOpenWriteAndTheArchiveStaysWhole()
  {
    string zipPath = TempPath( "unknown.zip" );
    byte[] data = Data( 300000, 12 );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    Write( archive.GetFile( "keep.bin" ), data );

    archive.DefaultCompressionMethod = ( CompressionMethod )77;
    Assert.Throws<ArgumentException>( () => Write( archive.GetFile( "new.bin" ), data ) );

    var entries = ReadWithSystemIOCompression( zipPath );
    Assert.Equal( data, entries[ "keep.bin" ] );
    Assert.Equal( data, ReadBytes( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "keep.bin" ) ) );
  }

  [Theory]
  [InlineData( CompressionMethod.Stored )]
  [InlineData( CompressionMethod.Deflated )]
  [InlineData( CompressionMethod.Deflated64 )]
  [InlineData( CompressionMethod.BZip2 )]
  [InlineData( CompressionMethod.BWT )]
  [InlineData( CompressionMethod.PPMd )]
  [InlineData( CompressionMethod.LZMA )]
  public void EachCompressionMethodWritesItemsThatReadBack( CompressionMethod method )
  {
    string zipPath = TempPath( "method.zip" );
    byte[] data = Data( 100000, 11 );

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.DefaultCompressionMethod = method;
    using( new AutoBatchUpdate( archive ) )
    {
      Write( archive.GetFile( "default.bin" ), data );

      ZippedFile file = ( ZippedFile )archive.GetFile( "explicit.bin" );
      file.Create();
      using( Stream stream = file.OpenWrite( true, method, CompressionLevel.Highest, "" ) )
        stream.Write( data, 0, data.Length );
    }

    ZipArchive reopened = new ZipArchive( new DiskFile( zipPath ) );
    foreach( string name in new[] { "default.bin", "explicit.bin" } )
    {
      ZippedFile file = ( ZippedFile )reopened.GetFile( name );
      Assert.Equal( method, file.CompressionMethod );
      Assert.Equal( data, ReadBytes( file ) );
    }

    if( method == CompressionMethod.Stored || method == CompressionMethod.Deflated )
      Assert.All( ReadWithSystemIOCompression( zipPath ).Values, bytes => Assert.Equal( data, bytes ) );
  }

  // An update in place that writes a shorter central directory (here without the Zip64 records another tool
  // wrote) must not leave the old end records behind it.
  [Fact]
  public void UpdateInPlaceOfAZip64ArchiveDropsTheOldEndRecords()
  {
    string zipPath = TempPath( "zip64.zip" );
    byte[] data = Data( 500, 9 );
    uint crc = ChecksumStream.CalculateCrc32( data, 0, data.Length, 0u );

    using( BinaryWriter w = new BinaryWriter( File.Create( zipPath ) ) )
    {
      // Stored item "a" with its sizes in a Zip64 extra field, in the local and the central header.
      foreach( bool central in new[] { false, true } )
      {
        w.Write( central ? 0x02014b50u : 0x04034b50u );
        if( central )
          w.Write( ( ushort )45 );
        w.Write( new ushort[] { 45, 0, 0, 0, 0x21 }.SelectMany( BitConverter.GetBytes ).ToArray() );
        w.Write( crc );
        w.Write( ulong.MaxValue );
        w.Write( new ushort[] { 1, 20 }.SelectMany( BitConverter.GetBytes ).ToArray() );
        if( central )
          w.Write( new byte[ 14 ] );
        w.Write( ( byte )'a' );
        w.Write( ( ushort )1 );
        w.Write( ( ushort )16 );
        w.Write( ( ulong )data.Length );
        w.Write( ( ulong )data.Length );
        if( !central )
          w.Write( data );
      }

      long centralOffset = 30 + 1 + 20 + data.Length;
      long zip64EndOffset = w.BaseStream.Position;
      w.Write( 0x06064b50u );
      w.Write( 44ul );
      w.Write( ( ushort )45 );
      w.Write( ( ushort )45 );
      w.Write( 0ul );
      w.Write( 1ul );
      w.Write( 1ul );
      w.Write( ( ulong )( zip64EndOffset - centralOffset ) );
      w.Write( ( ulong )centralOffset );
      w.Write( 0x07064b50u );
      w.Write( 0u );
      w.Write( ( ulong )zip64EndOffset );
      w.Write( 1u );
      w.Write( 0x06054b50u );
      w.Write( 0u );
      w.Write( uint.MaxValue );
      w.Write( ulong.MaxValue );
      w.Write( ( ushort )0 );
    }

    Assert.Equal( data, ReadBytes( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "a" ) ) );
    new ZipArchive( new DiskFile( zipPath ) ).GetFile( "a" ).Name = "b";

    Assert.Equal( data, ReadBytes( new ZipArchive( new DiskFile( zipPath ) ).GetFile( "b" ) ) );
    Assert.Equal( data, ReadWithSystemIOCompression( zipPath )[ "b" ] );
  }
}
