/*
 * Creates five files in a temp folder for each test, then drives QuickZip's static calls: zipping
 * by masks, listing, extracting with and without paths, removing, progress and abort callbacks,
 * passwords under two encryption methods, and failures on missing or non-zip files.
 */
using Xceed.Compression;
using Xceed.Zip;
using Xunit;

namespace Xceed.Tests;

// Xceed.Zip.QuickZip: zip, list, unzip and remove in one call over file names and masks.
public class QuickZipTests : TempFolderTests
{
  public QuickZipTests()
  {
    foreach( string name in new[] { "one/a.txt", "one/b.dat", "one/sub/c.txt", "two/d.txt", "two/e.log" } )
    {
      string path = Path.Combine( m_temp, name );
      Directory.CreateDirectory( Path.GetDirectoryName( path ) );
      // Each file holds its name plus 1000 'x' per name character, e.g. 9000 for "one/a.txt", so
      // the data compresses and CompressedSize < Size can hold.
      File.WriteAllText( path, "content of " + name + new string( 'x', name.Length * 1000 ) );
    }
  }

  private string P( string name )
  {
    return Path.Combine( m_temp, name );
  }

  private string[] Names( string zip, bool recursive )
  {
    // Backslashes become slashes and names are sorted, so asserts hold whatever separator and
    // order the archive gives.
    return QuickZip.GetZipContents( zip, recursive, "*" ).Select( i => i.FullName.Replace( '\\', '/' ) ).OrderBy( n => n ).ToArray();
  }

  [Fact]
  public void ZipOverMasksAndRootsThenListTheContents()
  {
    string zip = P( "masks.zip" );
    QuickZip.Zip( zip, true, true, true, P( "one/*.txt" ), P( "two/d.*" ) );

    string[] all = Names( zip, true );
    Assert.Equal( 3, all.Length );
    Assert.Contains( all, n => n.EndsWith( "/one/a.txt" ) );
    Assert.Contains( all, n => n.EndsWith( "/one/sub/c.txt" ) );
    Assert.Contains( all, n => n.EndsWith( "/two/d.txt" ) );

    QuickZipItem item = QuickZip.GetZipContents( zip, true, "c.txt" ).Single();
    Assert.Equal( new FileInfo( P( "one/sub/c.txt" ) ).Length, item.Size );
    Assert.True( item.CompressedSize < item.Size );
    Assert.Equal( CompressionMethod.Deflated, item.CompressionMethod );
    // Allows two seconds between the file's write time and the stored one, since zip times are
    // kept in two-second steps.
    Assert.True( Math.Abs( ( File.GetLastWriteTime( P( "one/sub/c.txt" ) ) - item.LastWriteDateTime ).TotalSeconds ) <= 2 );

    // Not recursive: only the items at the archive's root.
    QuickZip.Zip( zip, true, true, false, P( "two/e.log" ) );
    // Only e.log sits at the archive's root; the three earlier items are under folders, so the
    // full list counts four.
    Assert.Equal( new[] { "/e.log" }, Names( zip, false ) );
    Assert.Equal( 4, Names( zip, true ).Length );
  }

  [Fact]
  public void UnzipExtractsTheMasksAskedForAndFlattensWithoutPaths()
  {
    string zip = P( "unzip.zip" );
    QuickZip.Zip( zip, true, true, true, P( "one/*" ) );

    // The zip keeps the full paths of the files; extracting with paths puts them back under the destination.
    string extracted = P( "out" ) + P( "one" );
    QuickZip.Unzip( zip, P( "out" ), true, true, true, "*.txt" );
    Assert.Equal( File.ReadAllText( P( "one/sub/c.txt" ) ), File.ReadAllText( Path.Combine( extracted, "sub/c.txt" ) ) );
    Assert.True( File.Exists( Path.Combine( extracted, "a.txt" ) ) );
    Assert.False( File.Exists( Path.Combine( extracted, "b.dat" ) ) );

    QuickZip.Unzip( zip, P( "flat" ), true, true, false, "*" );
    Assert.Equal( new[] { "a.txt", "b.dat", "c.txt" }, Directory.GetFiles( P( "flat" ), "*", SearchOption.AllDirectories ).Select( Path.GetFileName ).OrderBy( n => n ) );
  }

  [Fact]
  public void RemoveDeletesTheMatchingItems()
  {
    string zip = P( "remove.zip" );
    QuickZip.Zip( zip, true, true, false, P( "one/*" ) );

    QuickZip.Remove( zip, true, "*.txt" );

    // Only b.dat survives the *.txt mask, and it was stored without its folder.
    Assert.Equal( new[] { "/b.dat" }, Names( zip, true ) );
  }

  [Fact]
  public void ProgressCallbacksRiseAndAbortStopsTheZip()
  {
    string zip = P( "progress.zip" );
    var items = new List<long>();
    var bytes = new List<long>();

    // The first callback gets byte progress over the whole run and keeps allProcessed; the second
    // gets per-item progress with an abort flag and keeps processed; both lists must be
    // non-decreasing.
    QuickZip.Zip( zip, "", EncryptionMethod.Compatible, false, true, true, 0, SplitNameFormat.None, null, null,
      ( string name, long processed, long total, byte percent, long allProcessed, long allTotal, byte allPercent, object user ) => bytes.Add( allProcessed ),
      ( string name, long processed, long total, byte percent, ref bool abort, object user ) => items.Add( processed ),
      null, P( "one/*" ), P( "two/*" ) );

    Assert.NotEmpty( items );
    Assert.Equal( items.OrderBy( n => n ), items );
    Assert.NotEmpty( bytes );
    Assert.Equal( bytes.OrderBy( n => n ), bytes );
    Assert.Equal( 5, Names( zip, true ).Length );

    string aborted = P( "aborted.zip" );
    // Abort is set on the first item callback, and the assert expects no zip file left behind.
    QuickZip.Zip( aborted, "", EncryptionMethod.Compatible, false, true, true, 0, SplitNameFormat.None, null, null, null,
      ( string name, long processed, long total, byte percent, ref bool abort, object user ) => abort = true,
      null, P( "one/*" ), P( "two/*" ) );
    Assert.False( File.Exists( aborted ) );
  }

  // A second thread's call while the first waits in its callback: the first call's later callbacks still go to it.
  [Fact]
  public void ProgressCallbacksStayWithTheirCallWhileAnotherThreadZips()
  {
    var calls = new List<string>();
    var inFirst = new ManualResetEventSlim();
    var goOn = new ManualResetEventSlim();
    Exception failure = null;
    var thread = new Thread( () =>
    {
      try
      {
        // On its first callback this thread signals the main thread and blocks until goOn, so the
        // second Zip below runs to its end while this one is paused mid-run.
        QuickZip.Zip( P( "first.zip" ), "", EncryptionMethod.Compatible, false, true, true, 0, SplitNameFormat.None, null, null, null,
          ( string name, long processed, long total, byte percent, ref bool abort, object user ) =>
          {
            lock( calls ) calls.Add( "first" );
            if( !inFirst.IsSet ) { inFirst.Set(); goOn.Wait(); }
          },
          null, P( "one/*" ) );
      }
      catch( Exception e ) { failure = e; }
      finally { inFirst.Set(); }
    } );
    thread.Start();
    inFirst.Wait();
    QuickZip.Zip( P( "second.zip" ), "", EncryptionMethod.Compatible, false, true, true, 0, SplitNameFormat.None, null, null, null,
      ( string name, long processed, long total, byte percent, ref bool abort, object user ) => { lock( calls ) calls.Add( "second" ); },
      null, P( "two/d.txt" ) );
    goOn.Set();
    thread.Join();

    Assert.Null( failure );
    // The last entry and a count above one show that callbacks made after the second call ended
    // still reached the first call's delegate.
    Assert.Equal( "first", calls.Last() );
    Assert.True( calls.Count( c => c == "first" ) > 1 );
    Assert.Equal( 3, Names( P( "first.zip" ), true ).Length );
  }

  [Theory]
  [InlineData( EncryptionMethod.Compatible, CompressionMethod.Deflated )]
  [InlineData( EncryptionMethod.WinZipAes, CompressionMethod.BZip2 )]
  public void ZipAndUnzipWithAPasswordAndACompressionMethod( EncryptionMethod encryption, CompressionMethod method )
  {
    string zip = P( "secret.zip" );
    QuickZip.Zip( zip, "pass word", encryption, method, true, true, false, P( "one/a.txt" ) );

    QuickZipItem item = QuickZip.GetZipContents( zip, "pass word", true, "*" ).Single();
    Assert.True( item.Encrypted );
    Assert.Equal( encryption, item.EncryptionMethod );
    Assert.Equal( method, item.CompressionMethod );

    // Extracted without paths, so a.txt lands directly in plain.
    QuickZip.Unzip( zip, P( "plain" ), "pass word", true, true, false, "*" );
    Assert.Equal( File.ReadAllText( P( "one/a.txt" ) ), File.ReadAllText( P( "plain/a.txt" ) ) );
  }

  [Fact]
  public void UnzipOfAMissingOrBrokenZipFileFails()
  {
    // A missing file gives ArgumentException; a 3000-byte file of 'z' that is not a zip gives
    // QuickZipException.
    Assert.Throws<ArgumentException>( () => QuickZip.Unzip( P( "missing.zip" ), P( "out" ), "*" ) );

    File.WriteAllText( P( "broken.zip" ), new string( 'z', 3000 ) );
    Assert.Throws<QuickZipException>( () => QuickZip.Unzip( P( "broken.zip" ), P( "out" ), "*" ) );
  }
}
