using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace Xceed.Tests;

// Split and spanned zip archives: parts named by each SplitNameFormat, updating a split archive,
// and spanning with the DiskRequired event.
public class ZipSplitTests : TempFolderTests
{
  /// <summary>
  /// 65,536 bytes per part.
  /// </summary>
  private const int SplitSize = 64 * 1024;

  /// <summary>
  /// Parts lists only "out", so the sources under "src" never count as parts.
  /// </summary>
  public ZipSplitTests()
  {
    Directory.CreateDirectory( Path.Combine( m_temp, "out" ) );
  }

  private string Out( string name )
  {
    return Path.Combine( m_temp, "out", name );
  }

  // Random (incompressible) data: about four times the split size in all.
  private Dictionary<string, byte[]> MakeTree()
  {
    Random random = new Random( 7 );
    Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
    {
      { "a.bin", new byte[ 150000 ] },
      { "sub/b.bin", new byte[ 100000 ] },
      { "sub/c.txt", System.Text.Encoding.ASCII.GetBytes( "a small file" ) },
    };

    foreach( KeyValuePair<string, byte[]> file in files )
    {
      // Only c.txt (12 bytes) stays under 1000 and keeps its text.
      if( file.Value.Length > 1000 )
        random.NextBytes( file.Value );

      string path = Path.Combine( m_temp, "src", file.Key );
      Directory.CreateDirectory( Path.GetDirectoryName( path ) );
      File.WriteAllBytes( path, file.Value );
    }

    return files;
  }

  /// <summary>
  /// Ordinal order gives a fixed listing. "split.z01" sorts before "split.zip", and "split.zip"
  /// sorts before "split.zip.z01". The expected arrays follow this order, not the order in which
  /// parts are written.
  /// </summary>
  private string[] Parts()
  {
    return Directory.GetFiles( Path.Combine( m_temp, "out" ) ).Select( Path.GetFileName ).OrderBy( n => n, StringComparer.Ordinal ).ToArray();
  }

  /// <summary>
  /// Names in the archive start with '/', hence the "/" added to the keys and Substring(1) on
  /// lookup. The events are passed on so that reading a spanned archive raises DiskRequired.
  /// </summary>
  private static void AssertContents( ZipArchive archive, Dictionary<string, byte[]> files, FileSystemEvents events )
  {
    AbstractFile[] items = archive.GetFiles( true );
    Assert.Equal( files.Keys.Select( k => "/" + k ).OrderBy( k => k, StringComparer.Ordinal ), items.Select( i => i.FullName ).OrderBy( k => k, StringComparer.Ordinal ) );

    foreach( ZippedFile item in items )
    {
      using( Stream stream = item.OpenRead( events, null, string.Empty ) )
      using( MemoryStream memory = new MemoryStream() )
      {
        stream.CopyTo( memory );
        Assert.Equal( files[ item.FullName.Substring( 1 ) ], memory.ToArray() );
      }
    }
  }

  [Theory]
  [InlineData( SplitNameFormat.PkZip, "split.zip", new[] { "split.zip", "split.zip.z01", "split.zip.z02", "split.zip.z03" } )]
  [InlineData( SplitNameFormat.WinZip, "split.zip", new[] { "split.z01", "split.z02", "split.z03", "split.zip" } )]
  [InlineData( SplitNameFormat.XceedZipActiveX, "split.z04", new[] { "split.z02", "split.z03", "split.z04", "split.zip" } )]
  public void SplitSize_EachNameFormat_NamesThePartsAndReopensFromTheLastPart( SplitNameFormat format, string lastPart, string[] parts )
  {
    Dictionary<string, byte[]> files = this.MakeTree();

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = format;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( archive, true, true );

    Assert.Equal( parts, this.Parts() );
    // No part may exceed SplitSize.
    Assert.All( parts, p => Assert.True( new FileInfo( this.Out( p ) ).Length <= SplitSize ) );

    // Opening from the last part must find every item.
    AssertContents( new ZipArchive( new DiskFile( this.Out( lastPart ) ) ), files, FileSystemEvents.Empty );
  }

  // Central headers running over to the last part are counted there: the ending gave the count of all headers as the last part's.
  [Fact]
  public void SplitSize_CentralHeadersOverTwoParts_TheEndingCountsThoseOfTheLastPart()
  {
    Directory.CreateDirectory( Path.Combine( m_temp, "src" ) );
    // 61,000 random bytes nearly fill the first 65,536-byte part. The central headers of the 41
    // items therefore start there and run over into the last part.
    byte[] big = new byte[ 61000 ];
    new Random( 5 ).NextBytes( big );
    File.WriteAllBytes( Path.Combine( m_temp, "src", "big.bin" ), big );
    for( int i = 0; i < 40; i++ )
      File.WriteAllText( Path.Combine( m_temp, "src", "small" + i + ".txt" ), "small" );

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = SplitNameFormat.WinZip;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( archive, true, true );

    Assert.Equal( new[] { "split.z01", "split.zip" }, this.Parts() );
    byte[] last = File.ReadAllBytes( this.Out( "split.zip" ) );
    // The end record takes at least 22 bytes, hence the range. Last takes the final match. Offset
    // 8 holds the entries on this part and offset 10 the total.
    int ending = Enumerable.Range( 0, last.Length - 21 ).Last( i => BitConverter.ToUInt32( last, i ) == 0x06054b50 );
    int headers = Enumerable.Range( 0, last.Length - 3 ).Count( i => BitConverter.ToUInt32( last, i ) == 0x02014b50 );
    // At least one header sits in the last part and at least one stays in the first.
    Assert.InRange( headers, 1, 40 );
    Assert.Equal( headers, BitConverter.ToUInt16( last, ending + 8 ) );
    Assert.Equal( 41, BitConverter.ToUInt16( last, ending + 10 ) );
  }

  [Fact]
  public void UpdatingASplitArchive_RewritesThePartsAndReopensWhole()
  {
    Dictionary<string, byte[]> files = this.MakeTree();

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = SplitNameFormat.WinZip;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( archive, true, true );
    Assert.Equal( new[] { "split.z01", "split.z02", "split.z03", "split.zip" }, this.Parts() );

    byte[] added = new byte[ 90000 ];
    new Random( 3 ).NextBytes( added );
    File.WriteAllBytes( Path.Combine( m_temp, "d.bin" ), added );
    files.Add( "d.bin", added );

    ZipArchive reopened = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    reopened.SplitSize = SplitSize;
    reopened.SplitNameFormat = SplitNameFormat.WinZip;
    new DiskFile( Path.Combine( m_temp, "d.bin" ) ).CopyTo( reopened, true );

    // 250,012 + 90,000 bytes is more than five parts of 65,536 bytes, so the archive grows to six
    // parts.
    Assert.Equal( new[] { "split.z01", "split.z02", "split.z03", "split.z04", "split.z05", "split.zip" }, this.Parts() );
    AssertContents( new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) ), files, FileSystemEvents.Empty );
  }

  // Reading an item that runs over several parts must let go of the parts, or the next update cannot rewrite them.
  [Fact]
  public void ReadingAcrossParts_ThenUpdating_RewritesTheParts()
  {
    Dictionary<string, byte[]> files = this.MakeTree();

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = SplitNameFormat.WinZip;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( archive, true, true );

    // Reads every item, across the parts, before the delete starts an update.
    AssertContents( archive, files, FileSystemEvents.Empty );
    archive.GetFile( "sub/c.txt" ).Delete();
    files.Remove( "sub/c.txt" );

    AssertContents( new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) ), files, FileSystemEvents.Empty );
  }

  // Joining deletes the old parts before the one new disk 0 takes the main file's place: asking for disk 0 must not fail.
  // (The main file of XceedZipActiveX parts is the last part, deleted through another DiskFile before the move.)
  [Theory]
  [InlineData( SplitNameFormat.WinZip, "split.zip" )]
  [InlineData( SplitNameFormat.XceedZipActiveX, "split.z04" )]
  public void SplitSizeZero_JoinsASplitArchiveIntoOneFile( SplitNameFormat format, string mainFile )
  {
    Dictionary<string, byte[]> files = this.MakeTree();

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = format;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( archive, true, true );

    // Reopened through its main file, which for XceedZipActiveX is the last part.
    archive = new ZipArchive( new DiskFile( this.Out( mainFile ) ) );
    // A zero size and no name format make the next update write a single file.
    archive.SplitSize = 0;
    archive.SplitNameFormat = SplitNameFormat.None;
    archive.GetFile( "sub/c.txt" ).Delete();
    files.Remove( "sub/c.txt" );

    // Only the main file is left, under its old name.
    Assert.Equal( new[] { mainFile }, this.Parts() );
    AssertContents( new ZipArchive( new DiskFile( this.Out( mainFile ) ) ), files, FileSystemEvents.Empty );
  }

  // Only the ending changes, yet an archive being split is not updated in place (that wrote a stray part).
  // Asking whether the item exists writes the empty archive and reads it back first.
  [Fact]
  public void CommentOfASplitArchive_RewritesTheParts()
  {
    byte[] data = new byte[ 100000 ];
    new Random( 5 ).NextBytes( data );

    ZipArchive archive = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    archive.SplitSize = SplitSize;
    archive.SplitNameFormat = SplitNameFormat.WinZip;
    Assert.False( archive.GetFile( "a.bin" ).Exists );
    using( Stream stream = archive.GetFile( "a.bin" ).CreateWrite() )
      stream.Write( data, 0, data.Length );
    archive.Comment = "split comment";

    Assert.Equal( new[] { "split.z01", "split.zip" }, this.Parts() );
    ZipArchive reopened = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    Assert.Equal( "split comment", reopened.Comment );
    AssertContents( reopened, new Dictionary<string, byte[]> { { "a.bin", data } }, FileSystemEvents.Empty );

    // No stray bytes (once the start of the empty archive's end header, kept as a prefix) before the first local header.
    byte[] head = File.ReadAllBytes( this.Out( "split.z01" ) );
    // A split archive may begin with the 0x08074b50 split marker. Past it, a local header
    // signature must follow at once.
    Assert.Equal( 0x04034b50u, BitConverter.ToUInt32( head, ( BitConverter.ToUInt32( head, 0 ) == 0x08074b50u ) ? 4 : 0 ) );

    // Joined by a comment change alone: the ending was updated in place in the last part, and the parts stayed.
    reopened.SplitSize = 0;
    reopened.SplitNameFormat = SplitNameFormat.None;
    reopened.Comment = "joined";
    Assert.Equal( new[] { "split.zip" }, this.Parts() );
    reopened = new ZipArchive( new DiskFile( this.Out( "split.zip" ) ) );
    Assert.Equal( "joined", reopened.Comment );
    AssertContents( reopened, new Dictionary<string, byte[]> { { "a.bin", data } }, FileSystemEvents.Empty );
  }

  [Fact]
  public void AllowSpanning_DiskRequiredPointsAtEachPart_WrittenAndReadBackAcrossTheParts()
  {
    Dictionary<string, byte[]> files = this.MakeTree();
    List<string> requests = new List<string>();

    ZipEvents events = new ZipEvents();
    events.DiskRequired += ( sender, e ) =>
    {
      requests.Add( e.Reason + " " + e.DiskNumber + " " + e.Action );
      // Each disk number maps to its own span.N file. The default Action is recorded before it is
      // overwritten with Continue.
      e.ZipFile = new DiskFile( this.Out( "span." + e.DiskNumber ) );
      e.Action = DiskRequiredAction.Continue;
    };

    ZipArchive archive = new ZipArchive( events, null, new DiskFile( this.Out( "span.zip" ) ) );
    archive.AllowSpanning = true;
    archive.SplitSize = SplitSize;
    new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( events, null, archive, true, true );

    // The first disks are asked with Continue as the default answer, the next ones with Fail.
    Assert.Equal( new[] { "Updating 1 Continue", "Updating 2 Continue", "Updating 3 Fail", "Updating 4 Fail" }, requests );
    // Only the span.N files are found in "out" after the copy.
    Assert.Equal( new[] { "span.1", "span.2", "span.3", "span.4" }, this.Parts() );

    requests.Clear();
    // Opened from the last disk. Passing the events lets reading ask for the earlier disks.
    AssertContents( new ZipArchive( events, null, new DiskFile( this.Out( "span.4" ) ) ), files, events );
    Assert.NotEmpty( requests );
    Assert.All( requests, r => Assert.StartsWith( "Reading ", r ) );
    // Reading goes back to disk 1, which is asked for with Fail as the default.
    Assert.Contains( "Reading 1 Fail", requests );
  }

  [Fact]
  public void DiskRequiredAnsweredWithFail_EndsTheOperationWithZipIOException()
  {
    this.MakeTree();

    ZipEvents events = new ZipEvents();
    // Every request is refused.
    events.DiskRequired += ( sender, e ) => e.Action = DiskRequiredAction.Fail;

    ZipArchive archive = new ZipArchive( events, null, new DiskFile( this.Out( "span.zip" ) ) );
    archive.TempFolder = new DiskFolder( m_temp ); // the disks written before the failure stay there
    archive.AllowSpanning = true;
    archive.SplitSize = SplitSize;

    Assert.Throws<ZipIOException>( () => new DiskFolder( Path.Combine( m_temp, "src" ) ).CopyFilesTo( events, null, archive, true, true ) );
    // The failure leaves no main archive file behind.
    Assert.False( File.Exists( this.Out( "span.zip" ) ) );
  }
}
