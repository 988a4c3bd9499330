/*
 * Exercises Xceed.FileSystem on disk, memory, isolated and stream storage. TempFolderTests gives
 * each test a fresh folder under the system temp path, deletes it with all it holds on Dispose,
 * and offers Write and Read helpers that pass text as UTF-8. FileSystemTests builds trees and
 * checks listing, copying, moving, renaming, attributes and dates, filters combined in several
 * ways, progression and exception events with Retry, Ignore and Abort answers, and the exceptions
 * of the error paths.
 */
using System.Text;
using Xceed.FileSystem;
using Xunit;

namespace Xceed.Tests;

// A temporary folder for each test, removed with all it holds; reading and writing files as text.
public abstract class TempFolderTests : Licensed, IDisposable
{
  /// <summary>
  /// A GUID in "N" form makes each instance's folder name unique, so tests do not share files.
  /// </summary>
  protected readonly string m_temp = Path.Combine( Path.GetTempPath(), "xfs-" + Guid.NewGuid().ToString( "N" ) );

  protected TempFolderTests()
  {
    Directory.CreateDirectory( m_temp );
  }

  public void Dispose()
  {
    // Attributes go back to Normal first, because a file left read-only can make the recursive
    // Directory.Delete fail.
    foreach( string file in Directory.GetFiles( m_temp, "*", SearchOption.AllDirectories ) )
      File.SetAttributes( file, FileAttributes.Normal );

    Directory.Delete( m_temp, true );
  }

  protected static void Write( AbstractFile file, string text )
  {
    // Existing files are opened for writing and new ones created, so the helper also rewrites
    // files, as the event test does with two.txt.
    using( Stream stream = file.Exists ? file.OpenWrite( true ) : file.CreateWrite() )
    {
      // For the ASCII text used here the byte count equals the character count, so "hello disk"
      // gives a Size of 10.
      byte[] bytes = Encoding.UTF8.GetBytes( text );
      stream.Write( bytes, 0, bytes.Length );
    }
  }

  protected static string Read( AbstractFile file )
  {
    using( Stream stream = file.OpenRead() )
    using( StreamReader reader = new StreamReader( stream ) )
      return reader.ReadToEnd();
  }
}

// Xceed.FileSystem: disk, memory, isolated-storage and stream items, copies between them with
// filters, and the events of a copy.
public class FileSystemTests : TempFolderTests
{
  private static string[] Names( IEnumerable<FileSystemItem> items, AbstractFolder root )
  {
    // The root's FullName prefix and the slashes around the rest are removed, so folder "a/b/"
    // becomes "a/b"; the ordinal sort puts ".h" before "a.txt" and "moved" before "moved/g.txt".
    return items.Select( i => i.FullName.Substring( root.FullName.Length ).TrimStart( '/' ).TrimEnd( '/' ) ).OrderBy( n => n, StringComparer.Ordinal ).ToArray();
  }

  // A disk tree: a.txt (10 bytes), b.log (100), .h (5), sub/c.txt (1000), sub/deep/d.txt (20), skip/e.txt (30).
  private DiskFolder MakeDiskTree( string name )
  {
    DiskFolder root = ( DiskFolder )new DiskFolder( m_temp ).CreateFolder( name );
    Write( root.CreateFile( "a.txt", false ), new string( 'a', 10 ) );
    Write( root.CreateFile( "b.log", false ), new string( 'b', 100 ) );
    Write( root.CreateFile( ".h", false ), new string( 'h', 5 ) );
    // A path in the name creates the folders it names, so the tree holds six files and three
    // folders (sub, sub/deep, skip), the 9 items the filter test counts.
    Write( root.CreateFile( "sub/c.txt", false ), new string( 'c', 1000 ) );
    Write( root.CreateFile( "sub/deep/d.txt", false ), new string( 'd', 20 ) );
    Write( root.CreateFile( "skip/e.txt", false ), new string( 'e', 30 ) );
    return root;
  }

  [Fact]
  public void DiskFolderAndDiskFile_TreeReadWriteListCopyMoveDeleteAttributesDates()
  {
    // The trailing separator is dropped from FullName.
    DiskFolder root = new DiskFolder( m_temp + "/" );
    Assert.Equal( m_temp, root.FullName );

    AbstractFolder sub = root.CreateFolder( "a/b" );
    Assert.True( Directory.Exists( Path.Combine( m_temp, "a", "b" ) ) );

    AbstractFile file = sub.CreateFile( "x.txt", false );
    Write( file, "hello disk" );
    Write( root.GetFile( "a/y.dat" ), "y" );
    Assert.Equal( "hello disk", File.ReadAllText( Path.Combine( m_temp, "a", "b", "x.txt" ) ) );
    // The ".." step is resolved, so this path reads x.txt.
    Assert.Equal( "hello disk", Read( root.GetFile( "a/b/../b/x.txt" ) ) );
    Assert.Equal( 10, file.Size );
    Assert.Equal( "a", file.ParentFolder.ParentFolder.Name );

    // With true the listings recurse; GetFiles returns only files and GetFolders only folders.
    Assert.Equal( new[] { "a/b/x.txt", "a/y.dat" }, Names( root.GetFiles( true ), root ) );
    Assert.Equal( new[] { "a", "a/b" }, Names( root.GetFolders( true ), root ) );

    AbstractFolder copies = root.CreateFolder( "copies" );
    // CopyTo puts folder b itself, with x.txt, inside copies and leaves the source in place.
    sub.CopyTo( copies, false );
    Assert.Equal( "hello disk", File.ReadAllText( Path.Combine( m_temp, "copies", "b", "x.txt" ) ) );
    Assert.True( file.Exists );

    AbstractFolder moved = root.CreateFolder( "moved" );
    // Moving y.dat and then b, which takes x.txt along, leaves neither under a.
    root.GetFile( "a/y.dat" ).MoveTo( moved, false );
    sub.MoveTo( moved, false );
    Assert.False( sub.Exists );
    Assert.False( File.Exists( Path.Combine( m_temp, "a", "y.dat" ) ) );
    Assert.Equal( new[] { "moved/b/x.txt", "moved/y.dat" }, Names( moved.GetFiles( true ), root ) );

    AbstractFile movedFile = moved.GetFile( "b/x.txt" );
    DateTime when = new DateTime( 2020, 1, 2, 3, 4, 6 );
    movedFile.LastWriteDateTime = when;
    movedFile.Attributes = FileAttributes.ReadOnly;
    // A fresh DiskFile on the same path reads the date and attributes back from disk, not from the
    // object that set them.
    AbstractFile again = new DiskFile( Path.Combine( m_temp, "moved", "b", "x.txt" ) );
    Assert.Equal( when, again.LastWriteDateTime );
    Assert.Equal( when, File.GetLastWriteTime( again.FullName ) );
    Assert.True( ( again.Attributes & FileAttributes.ReadOnly ) != 0 );
    Assert.Throws<ItemIsReadOnlyException>( () => again.Delete() );

    // Read-only is cleared so that the rename and the Delete of the whole folder can proceed.
    again.Attributes = FileAttributes.Normal;
    // Setting Name renames the folder on disk, and x.txt moves with it.
    moved.GetFolder( "b" ).Name = "renamed";
    Assert.True( File.Exists( Path.Combine( m_temp, "moved", "renamed", "x.txt" ) ) );

    moved.Delete();
    Assert.False( Directory.Exists( Path.Combine( m_temp, "moved" ) ) );
    Assert.False( moved.Exists );
  }

  [Theory]
  [InlineData( "*.TXT", "a.txt skip/e.txt sub/c.txt sub/deep/d.txt" )]
  [InlineData( ">*.TXT", "" )]
  [InlineData( "?.txt|*.log", "a.txt b.log skip/e.txt sub/c.txt sub/deep/d.txt" )]
  [InlineData( "size", "b.log sub/c.txt" )]
  [InlineData( "hidden", ".h" )]
  [InlineData( "date", "sub/deep/d.txt" )]
  [InlineData( "and", "a.txt skip/e.txt sub/deep/d.txt" )]
  [InlineData( "or", "b.log sub/c.txt sub/deep/d.txt" )]
  [InlineData( "not-skip", ".h a.txt b.log sub/c.txt sub/deep/d.txt" )]
  [InlineData( "only-sub", "a.txt sub/c.txt" )]
  [InlineData( "and-only-sub", "a.txt sub/c.txt" )]
  [InlineData( "or-only-sub", "b.log sub/c.txt" )]
  public void CopyFilesToAndMoveFilesTo_DiskAndMemoryWithFilters( string filter, string expected )
  {
    DiskFolder disk = this.MakeDiskTree( "tree" );
    // Only d.txt gets a date inside 2000 to 2002; every other file keeps the time it was written
    // during the test.
    new DiskFile( Path.Combine( disk.FullName, "sub", "deep", "d.txt" ) ).LastWriteDateTime = new DateTime( 2001, 6, 1 );

    // Traced against the tree: "?.txt|*.log" takes the one-character .txt names and b.log; size 50
    // to 5000 keeps b.log (100) and c.txt (1000); "and" keeps .txt files of at most 500 bytes;
    // "or" takes b.log, c.txt by its 1000 bytes and d.txt by its date; "not-skip" drops the skip
    // folder and e.txt; in the "only-sub" cases the Recurse name filter keeps the walk to folders
    // named sub, so sub/deep is left out, while root files are still copied when the file filters
    // take them.
    object filters = filter switch
    {
      "size" => new SizeFilter( 50, 5000 ),
      "hidden" => new AttributeFilter( FileAttributes.Hidden ),
      "date" => new DateTimeFilter( new DateTime( 2000, 1, 1 ), new DateTime( 2002, 1, 1 ) ),
      "and" => new AndFilter( "*.txt", new SizeFilter( 0, 500 ) ),
      "or" => new OrFilter( "*.log", new SizeFilter( 1000, 1000 ), new DateTimeFilter( DateTime.MinValue, new DateTime( 2002, 1, 1 ) ) ),
      "not-skip" => new NotFilter( new NameFilter( "skip", FilterScope.Recurse ) ),
      "only-sub" => new object[] { new NameFilter( "sub", FilterScope.Recurse ), new NameFilter( "*.txt" ) },
      // Combined, each filter keeps its scope: the folder name was matched against the files (And), and a size against the folders (Or).
      "and-only-sub" => new AndFilter( new NameFilter( "sub", FilterScope.Recurse ), "*.txt" ),
      "or-only-sub" => new OrFilter( new NameFilter( "sub", FilterScope.Recurse ), "*.log", new SizeFilter( 1000, 1000 ) ),
      _ => filter,
    };

    MemoryFolder memory = new MemoryFolder( "FSTEST" + Guid.NewGuid().ToString( "N" ), "copy" );
    disk.CopyFilesTo( memory, true, false, filters );
    // Nothing was copied in the ">*.TXT" case and the destination then does not exist, so Exists
    // is checked before listing.
    string[] copied = memory.Exists ? Names( memory.GetFiles( true ), memory ) : new string[ 0 ];
    Assert.Equal( expected, string.Join( " ", copied ) );
    // 6 files and 3 folders are still in the source, so the copy took nothing away.
    Assert.Equal( 9, disk.GetFiles( true ).Length + disk.GetFolders( true ).Length );

    if( copied.Length == 0 )
      return;

    string last = copied[ copied.Length - 1 ];
    Assert.Equal( Read( disk.GetFile( last ) ), Read( memory.GetFile( last ) ) );

    DiskFolder back = ( DiskFolder )new DiskFolder( m_temp ).CreateFolder( "back" );
    // Moving back with the same filters takes every file the copy made and leaves memory without
    // files.
    memory.MoveFilesTo( back, true, false, filters );
    Assert.Empty( memory.GetFiles( true ) );
    Assert.Equal( copied, Names( back.GetFiles( true ), back ) );
    Assert.Equal( Read( disk.GetFile( last ) ), File.ReadAllText( Path.Combine( back.FullName, last ) ) );

    // A move from the tree takes the files the copy took, and leaves the folders a Recurse filter rejects.
    AbstractFolder moved = new DiskFolder( m_temp ).CreateFolder( "moved" );
    disk.MoveFilesTo( moved, true, false, filters );
    Assert.Equal( copied, Names( moved.GetFiles( true ), moved ) );
  }

  [Fact]
  public void MemoryFolderAndMemoryFile_SameOperationsInMemoryAndNamedRootsKeptApart()
  {
    string nameA = "MEMA" + Guid.NewGuid().ToString( "N" );
    // The two roots have different names; an item's FullName is its root name, a colon and its
    // path, and the roots share no items.
    MemoryFolder rootA = new MemoryFolder( nameA, "/" );
    MemoryFolder rootB = new MemoryFolder( "MEMB" + Guid.NewGuid().ToString( "N" ), "/" );

    AbstractFile file = rootA.CreateFolder( "x/y" ).CreateFile( "f.txt", false );
    Write( file, "in memory" );
    Assert.Equal( nameA + ":/x/y/f.txt", file.FullName );
    Assert.Equal( "in memory", Read( new MemoryFile( nameA + ":/x/y/f.txt" ) ) );
    Assert.Equal( Encoding.UTF8.GetBytes( "in memory" ), ( ( MemoryFile )file ).ToArray() );
    Assert.Equal( 9, file.Size );
    Assert.Empty( rootB.GetItems( true ) );
    Assert.False( new MemoryFile( rootB.FullName + "x/y/f.txt" ).Exists );

    Assert.Equal( new[] { "x", "x/y", "x/y/f.txt" }, Names( rootA.GetItems( true ), rootA ) );

    // Copying folder x brings y and f.txt along under rootB.
    rootA.GetFolder( "x" ).CopyTo( rootB, false );
    Assert.Equal( "in memory", Read( rootB.GetFile( "x/y/f.txt" ) ) );

    file.MoveTo( rootB.CreateFolder( "moved" ), false );
    Assert.False( file.Exists );
    Assert.Equal( "in memory", Read( rootB.GetFile( "moved/f.txt" ) ) );

    AbstractFile renamed = rootB.GetFile( "moved/f.txt" );
    // Renaming through Name changes the FullName of the same object.
    renamed.Name = "g.txt";
    Assert.Equal( rootB.FullName + "moved/g.txt", renamed.FullName );
    Assert.Equal( new[] { "moved/g.txt", "x/y/f.txt" }, Names( rootB.GetFiles( true ), rootB ) );

    // Renaming an item that does not exist onto the name of an existing sibling joins that sibling.
    AbstractFolder ghost = rootB.GetFolder( "ghost" );
    ghost.Name = "moved";
    Assert.Equal( rootB.FullName + "moved/", ghost.FullName );
    Assert.True( ghost.Exists );

    // Deleting x removes its subtree; ghost added no item of its own, since only moved and
    // moved/g.txt remain.
    rootB.GetFolder( "x" ).Delete();
    Assert.Equal( new[] { "moved", "moved/g.txt" }, Names( rootB.GetItems( true ), rootB ) );
  }

  [Fact]
  public void IsolatedFolderAndIsolatedFile_CreateWriteReadListDelete()
  {
    // Isolated storage lies outside the temp folder that Dispose clears, so the name is made
    // unique and the finally block deletes the folder even after a failed assertion.
    string name = "xfs-" + Guid.NewGuid().ToString( "N" );
    IsolatedFolder folder = new IsolatedFolder( name );
    try
    {
      // Constructing the IsolatedFolder does not create it; Create does.
      Assert.False( folder.Exists );
      folder.Create();
      Assert.True( folder.Exists );

      AbstractFile file = folder.CreateFile( "f.txt", false );
      Write( file, "isolated" );
      folder.CreateFolder( "inner" );
      Assert.Equal( "isolated", Read( new IsolatedFile( name + "/f.txt" ) ) );
      // The written file's size was the one it had when created: 0.
      Assert.Equal( 8, file.Size );
      // Open elsewhere for reading the size is still read; open for writing (no sharing) it cannot be, which is an error, not -1.
      using( Stream reading = file.OpenRead() )
        Assert.Equal( 8, file.Size );
      using( Stream writing = file.OpenWrite( false ) )
        Assert.Throws<FileSystemIOException>( () => file.Size );
      // GetItems(false) lists only direct children, here the file and the folder.
      Assert.Equal( new[] { "f.txt", "inner" }, folder.GetItems( false ).Select( i => i.Name ).OrderBy( n => n ).ToArray() );

      folder.GetFile( "f.txt" ).Delete();
      Assert.False( new IsolatedFile( name + "/f.txt" ).Exists );
      folder.Delete();
      Assert.False( new IsolatedFolder( name ).Exists );
    }
    finally
    {
      if( folder.Exists )
        folder.Delete();
    }
  }

  [Fact]
  public void StreamFile_IsReadAndCopiedIntoAFolder()
  {
    // 70000 's' characters and then "end" make 70003 bytes, the last three checking that the end
    // of the stream is read.
    byte[] data = Encoding.UTF8.GetBytes( new string( 's', 70000 ) + "end" );
    StreamFile file = new StreamFile( new MemoryStream( data ), "data.bin" );
    Assert.Equal( data.Length, file.Size );

    // While the first stream is open a second OpenRead throws FileSystemNotSupportedException;
    // once it is closed, reading again works and reaches the end.
    using( Stream first = file.OpenRead() )
    {
      Assert.Throws<FileSystemNotSupportedException>( () => file.OpenRead() );
      first.ReadByte();
    }

    Assert.EndsWith( "end", Read( file ) );

    // The copy keeps the name the StreamFile was given.
    file.CopyTo( new DiskFolder( m_temp ), false );
    Assert.Equal( data, File.ReadAllBytes( Path.Combine( m_temp, "data.bin" ) ) );

    // From a forward-only stream, whose size is unknown, every byte copied is reported, the last buffer's too.
    long reported = 0;
    FileSystemEvents events = new FileSystemEvents();
    // The handler keeps only the last count reported, which must reach all 70003 bytes.
    events.ByteProgression += ( s, e ) => reported = e.AllFilesBytes.Processed;
    new StreamFile( new ForwardOnlyStream( data ), "forward.bin" ).CopyTo( events, null, new DiskFolder( m_temp ), false );
    Assert.Equal( data.Length, reported );
  }

  // A stream that only goes forward, as a network stream does.
  private class ForwardOnlyStream : MemoryStream
  {
    public ForwardOnlyStream( byte[] data ) : base( data ) { }
    public override bool CanSeek => false;
  }

  [Fact]
  public void FileSystemEvents_ReportProgressionScanningAndAnswersToItemExceptions()
  {
    MemoryFolder source = new MemoryFolder( "EVT" + Guid.NewGuid().ToString( "N" ), "/" );
    // Sizes 100000, 200 and 30 give the 100230 total bytes; the three files give 3 items, while
    // the sub folder is scanned but adds none.
    Write( source.CreateFile( "one.txt", false ), new string( '1', 100000 ) );
    Write( source.CreateFile( "two.txt", false ), new string( '2', 200 ) );
    Write( source.CreateFile( "sub/three.txt", false ), new string( '3', 30 ) );
    DiskFolder target = ( DiskFolder )new DiskFolder( m_temp ).CreateFolder( "target" );

    FileSystemEvents events = new FileSystemEvents();
    long bytesTotal = 0, bytesProcessed = 0, itemsTotal = 0, itemsProcessed = 0;
    var scanned = new List<string>();
    events.ByteProgression += ( s, e ) => { bytesTotal = e.AllFilesBytes.Total; bytesProcessed = e.AllFilesBytes.Processed; };
    events.ItemProgression += ( s, e ) => { itemsTotal = e.AllItems.Total; itemsProcessed = e.AllItems.Processed; };
    // Folders are reported by FullName, the subfolder's with a trailing slash.
    events.ScanningFolder += ( s, e ) => scanned.Add( e.CurrentItem.FullName );

    source.CopyFilesTo( events, null, target, true, false );
    Assert.Equal( 100230, bytesTotal );
    Assert.Equal( 100230, bytesProcessed );
    Assert.Equal( 3, itemsTotal );
    Assert.Equal( 3, itemsProcessed );
    Assert.Contains( source.FullName, scanned );
    Assert.Contains( source.FullName + "sub/", scanned );

    // The targets now exist: copying again without replacing raises ItemException for each file.
    Write( source.GetFile( "two.txt" ), "new two" );
    // The changed content later shows which targets were overwritten: three.txt after its Retry,
    // but not two.txt after Ignore.
    Write( source.GetFile( "sub/three.txt" ), "new three" );
    var answered = new List<string>();
    events = new FileSystemEvents();
    // Each file raises the exception, unchanged one.txt too; three.txt's target is deleted and the
    // copy retried, and the other two are ignored and keep their old content.
    events.ItemException += ( s, e ) =>
    {
      Assert.IsType<ItemAlreadyExistsException>( e.Exception );
      answered.Add( e.TargetItem.Name );
      if( e.TargetItem.Name == "three.txt" )
      {
        e.TargetItem.Delete();
        e.Action = ItemExceptionAction.Retry;
      }
      else
      {
        e.Action = ItemExceptionAction.Ignore;
      }
    };

    source.CopyFilesTo( events, null, target, true, false );
    Assert.Equal( new[] { "one.txt", "three.txt", "two.txt" }, answered.OrderBy( n => n ).ToArray() );
    Assert.Equal( "new three", File.ReadAllText( Path.Combine( target.FullName, "sub", "three.txt" ) ) );
    Assert.Equal( new string( '2', 200 ), File.ReadAllText( Path.Combine( target.FullName, "two.txt" ) ) );

    // Without a handler the exception reaches the caller.
    Assert.Throws<ItemAlreadyExistsException>( () => source.CopyFilesTo( target, true, false ) );
  }

  // A destination that fails once when its data passes a limit, as a full disk would.
  private class FailsOnceStream : MemoryStream
  {
    public bool Failed;

    public override void Write( byte[] buffer, int offset, int count )
    {
      // Only the first write that would take the length past 140000 fails; after that every write
      // goes through.
      if( !Failed && Length + count > 140000 )
      {
        Failed = true;
        throw new IOException( "disk full" );
      }
      base.Write( buffer, offset, count );
    }
  }

  [Fact]
  public void ACopyThatFailsMidwayIsRetriedWholeWithItsByteCounts()
  {
    MemoryFolder source = new MemoryFolder( "RTY" + Guid.NewGuid().ToString( "N" ), "/" );
    Write( source.CreateFile( "big.txt", false ), new string( 'x', 200000 ) );
    FailsOnceStream stream = new FailsOnceStream();

    FileSystemEvents events = new FileSystemEvents();
    long bytesProcessed = 0, currentProcessed = 0;
    events.ByteProgression += ( s, e ) => { bytesProcessed = e.AllFilesBytes.Processed; currentProcessed = e.CurrentFileBytes.Processed; };
    int answers = 0;
    // The first ItemException is answered Retry and any later one Abort.
    events.ItemException += ( s, e ) => e.Action = answers++ == 0 ? ItemExceptionAction.Retry : ItemExceptionAction.Abort;

    // The failed pass left the source open, so the retry failed in its turn; and the current file's count was not undone.
    source.GetFile( "big.txt" ).CopyTo( events, null, new StreamFile( stream, "big.txt" ), true );

    Assert.True( stream.Failed );
    // The stream ends with exactly the file's 200000 bytes, and the source file is left whole and
    // readable.
    Assert.Equal( 200000, stream.ToArray().Length );
    Assert.Equal( 200000, bytesProcessed );
    Assert.Equal( 200000, currentProcessed );
    Assert.Equal( 200000, Read( source.GetFile( "big.txt" ) ).Length );
  }

  [Fact]
  public void ErrorPaths_MissingSourceExistingItemAndInvalidCharacters()
  {
    DiskFolder root = new DiskFolder( m_temp );
    AbstractFolder destination = root.CreateFolder( "dest" );

    // A missing file or folder can be named without error; the exception comes when it is copied,
    // listed or opened.
    Assert.Throws<ItemDoesNotExistException>( () => root.GetFile( "missing.txt" ).CopyTo( destination, false ) );
    Assert.Throws<ItemDoesNotExistException>( () => root.GetFolder( "missing" ).GetFiles( false ) );
    Assert.Throws<ItemDoesNotExistException>( () => new MemoryFile( "ERR" + Guid.NewGuid().ToString( "N" ), "nope.txt" ).OpenRead() );

    root.CreateFile( "here.txt", false );
    Assert.Throws<ItemAlreadyExistsException>( () => root.CreateFile( "here.txt", false ) );
    // Create on a folder that already exists throws, as CreateFile does on an existing file.
    Assert.Throws<ItemAlreadyExistsException>( () => destination.Create() );
    root.GetFile( "here.txt" ).CopyTo( destination, false );
    // Copying again without replacing fails once the target exists.
    Assert.Throws<ItemAlreadyExistsException>( () => root.GetFile( "here.txt" ).CopyTo( destination, false ) );

    ArgumentException fromFolder = Assert.Throws<ArgumentException>( () => root.GetFile( "bad\0name.txt" ) );
    // The ArgumentException wraps an InvalidCharacterInPathException that carries the offending
    // character.
    Assert.Equal( '\0', Assert.IsType<InvalidCharacterInPathException>( fromFolder.InnerException ).InvalidChar );
    ArgumentException fromFile = Assert.Throws<ArgumentException>( () => new DiskFile( m_temp + "/bad\0name.txt" ) );
    Assert.IsType<InvalidCharacterInPathException>( fromFile.InnerException );

    // The default path-exception handler answers Retry with the invalid character replaced.
    FileSystemEvents events = new FileSystemEvents();
    events.PathException += DiskFile.DefaultDiskItemPathExceptionHandler;
    // The handler replaces '\0' with '_', so the name comes out as "bad_name.txt".
    Assert.Equal( "bad_name.txt", new DiskFile( events, null, m_temp + "/bad\0name.txt" ).Name );
  }
}
