/*
 * Builds self-extracting zip files from a module found under stubs/sfx, writing the module, its
 * configuration and an optional icon ahead of the zip data. A copy is then reopened to check that
 * each setting reads back. Each test has its own folder under the system temp path, made in the
 * constructor and deleted with its contents in Dispose. This library and the .NET zip reader must
 * both find the two items behind the prefix. A module without the expected signature is refused by
 * XceedSfxPrefix but accepted by the plain SfxPrefix.
 */
using System.Drawing;
using Xceed.FileSystem;
using Xceed.Zip;
using Xceed.Zip.Sfx;
using Xunit;

namespace Xceed.Tests;

public class SfxTests : Licensed, IDisposable
{
  /// <summary>
  /// The GUID in "N" format keeps the folders of separate test instances apart.
  /// </summary>
  private readonly string m_folder = Path.Combine( Path.GetTempPath(), "sfx" + Guid.NewGuid().ToString( "N" ) );

  public SfxTests()
  {
    Directory.CreateDirectory( m_folder );
  }

  public void Dispose()
  {
    Directory.Delete( m_folder, true );
  }

  // stubs/sfx holds the stand-in module: a placeholder icon image, and the signature and version XceedSfxPrefix looks for.
  private static string StandInModule()
  {
    string folder = AppContext.BaseDirectory;
    // Walks up one parent folder at a time from the test output folder until one holds
    // stubs/sfx/XceedSfxModule.bin.
    while( !File.Exists( Path.Combine( folder, "stubs", "sfx", "XceedSfxModule.bin" ) ) )
      folder = Path.GetDirectoryName( folder );
    return Path.Combine( folder, "stubs", "sfx", "XceedSfxModule.bin" );
  }

  // A 16-colour icon of the given size, as an .ico file holds it.
  private static Icon MakeIcon( int size )
  {
    var stream = new MemoryStream();
    var writer = new BinaryWriter( stream );
    // The XOR mask takes 4 bits per pixel, and the AND mask 1 bit per pixel with rows padded to 32
    // bits, e.g. size 32 gives 512 bytes and 32 * 1 * 4 = 128 bytes.
    int xorSize = size * size / 2, andSize = size * ( ( size + 31 ) / 32 ) * 4;
    // Six-byte icon header: reserved 0, type 1, one image.
    writer.Write( ( short )0 ); writer.Write( ( short )1 ); writer.Write( ( short )1 );
    // Sixteen-byte directory entry: width, height, 16 colours, reserved, then 1 plane, 4 bits per
    // pixel, image length (40 header + 64 palette + masks) and image offset 22, just past the
    // header and entry.
    writer.Write( ( byte )size ); writer.Write( ( byte )size ); writer.Write( ( byte )16 ); writer.Write( ( byte )0 );
    writer.Write( ( short )1 ); writer.Write( ( short )4 ); writer.Write( 40 + 64 + xorSize + andSize ); writer.Write( 22 );
    // Forty-byte bitmap header, whose height is doubled because the XOR and AND masks are stacked;
    // then no compression, image length, zero resolution and 16 colours used.
    writer.Write( 40 ); writer.Write( size ); writer.Write( size * 2 ); writer.Write( ( short )1 ); writer.Write( ( short )4 );
    writer.Write( 0 ); writer.Write( xorSize + andSize ); writer.Write( 0 ); writer.Write( 0 ); writer.Write( 16 ); writer.Write( 0 );
    for( int i = 0; i < 16; i++ )
      writer.Write( i * 0x00111111 );
    for( int i = 0; i < xorSize; i++ )
      writer.Write( ( byte )( i % 16 * 0x11 ) );
    writer.Write( new byte[ andSize ] );
    stream.Position = 0;
    return new Icon( stream );
  }

  private void AddItems( ZipArchive archive )
  {
    string source = Path.Combine( m_folder, "source" );
    Directory.CreateDirectory( source );
    File.WriteAllText( Path.Combine( source, "readme.txt" ), "read me, then run setup" );
    // 5000 bytes of i * 7, each kept to its low byte.
    File.WriteAllBytes( Path.Combine( source, "setup.bin" ), Enumerable.Range( 0, 5000 ).Select( i => ( byte )( i * 7 ) ).ToArray() );
    new DiskFolder( source ).CopyFilesTo( archive, true, true );
  }

  // Opens a copy of the zip file, so that it is read from the disk, not from the zip file's cached handler.
  private static ZipArchive Reopen( string zipPath )
  {
    // For example, example.exe is copied to example.copy.exe.
    string copy = Path.ChangeExtension( zipPath, ".copy" + Path.GetExtension( zipPath ) );
    File.Copy( zipPath, copy );
    var archive = new ZipArchive( new DiskFile( copy ) );
    // Lists every item, so the archive reads the copy from disk now.
    archive.GetFiles( true );
    return archive;
  }

  private static void AssertItemsExtract( string zipPath )
  {
    var archive = new ZipArchive( new DiskFile( zipPath ) );
    AbstractFile readme = archive.GetFile( "readme.txt" );
    using( var reader = new StreamReader( readme.OpenRead() ) )
      Assert.Equal( "read me, then run setup", reader.ReadToEnd() );
    // setup.bin must keep all 5000 of its bytes.
    Assert.Equal( 5000, archive.GetFile( "setup.bin" ).Size );

    // The standard .NET reader opens the same file, prefix included, and must count exactly two
    // items.
    using var sio = System.IO.Compression.ZipFile.OpenRead( zipPath );
    Assert.Equal( 2, sio.Entries.Count );
  }

  [Fact]
  public void XceedSfxPrefixWritesModuleAndConfigurationAndReadsThemBack()
  {
    byte[] module = File.ReadAllBytes( StandInModule() );
    var sfx = new XceedSfxPrefix( new DiskFile( StandInModule() ) );
    sfx.DialogStrings[ DialogStrings.Title ] = "Setup of the example";
    // Not ASCII: the length written was in characters, and its last bytes were lost.
    sfx.DialogMessages[ DialogMessages.Introduction ] = "This installs the example: été.";
    sfx.DialogMessages[ DialogMessages.Error ] = "Failed with error <ErrorNumber>.";
    sfx.DialogMessages[ DialogMessages.License ] = "Do you agree?";
    sfx.ButtonCaptions[ Buttons.Ok ] = "&Go";
    sfx.ButtonCaptions[ Buttons.Agree ] = "&Yes, I agree";
    sfx.DefaultDestinationFolder = "<ProgramFilesFolder>\\Example";
    sfx.DefaultPassword = "secret";
    sfx.ExistingFileBehavior = ExistingFileBehavior.Overwrite;
    // A lock taken on a list's SyncRoot is the one taken after the list grows.
    object syncRoot = ( ( System.Collections.ICollection )sfx.ExecuteAfter ).SyncRoot;
    sfx.ExecuteAfter.Add( "<DestinationFolder>\\setup.exe" );
    Assert.Same( syncRoot, ( ( System.Collections.ICollection )sfx.ExecuteAfter ).SyncRoot );
    sfx.FilesToCopy.Add( "readme.txt", "<WindowsFolder>\\readme.txt" );
    sfx.DllsToRegister.Add( "<SystemFolder>\\example.dll" );
    sfx.RegistryKeys.Add( "HKEY_CURRENT_USER\\Software\\Example", "Path", "<DestinationFolder>" );
    sfx.RegistryKeys.Add( "HKEY_CURRENT_USER\\Software\\Example", "Runs", 3 );
    sfx.RegistryKeys.Add( "HKEY_CURRENT_USER\\Software\\Example", "Data", new byte[] { 1, 0, 255 } );
    sfx.ProgramGroup.Title = "Example";
    sfx.ProgramGroup.Items.Add( "Read me", "<DestinationFolder>\\readme.txt" );
    sfx.ExtensionsToAssociate.Add( ".exm", "<DestinationFolder>\\setup.exe", "Example file" );
    sfx.DeleteUnzippedFiles = true;

    string zipPath = Path.Combine( m_folder, "example.exe" );
    var archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.SfxPrefix = sfx;
    this.AddItems( archive );

    byte[] written = File.ReadAllBytes( zipPath );
    // With no icon set, the module's bytes come first unchanged, followed directly by six fixed
    // bytes.
    Assert.Equal( module, written.Take( module.Length ) );
    Assert.Equal( new byte[] { 0x9A, 0xAF, 0xB1, 0x8A, 0xAF, 0xAE }, written.Skip( module.Length ).Take( 6 ) );
    AssertItemsExtract( zipPath );

    // Read from a fresh copy, so each value below comes from the bytes on disk.
    var read = Assert.IsType<XceedSfxPrefix>( Reopen( zipPath ).SfxPrefix );
    Assert.Equal( "Setup of the example", read.DialogStrings[ DialogStrings.Title ] );
    Assert.Equal( "This installs the example: été.", read.DialogMessages[ DialogMessages.Introduction ] );
    Assert.Equal( "Failed with error <ErrorNumber>.", read.DialogMessages[ DialogMessages.Error ] );
    Assert.Equal( "Do you agree?", read.DialogMessages[ DialogMessages.License ] );
    Assert.Equal( "&Go", read.ButtonCaptions[ Buttons.Ok ] );
    Assert.Equal( "&Yes, I agree", read.ButtonCaptions[ Buttons.Agree ] );
    Assert.Equal( "<ProgramFilesFolder>\\Example", read.DefaultDestinationFolder );
    Assert.Equal( "secret", read.DefaultPassword );
    Assert.Equal( ExistingFileBehavior.Overwrite, read.ExistingFileBehavior );
    Assert.Equal( new[] { "<DestinationFolder>\\setup.exe" }, read.ExecuteAfter.Cast<string>() );
    Assert.Equal( "<WindowsFolder>\\readme.txt", Assert.Single( read.FilesToCopy.Cast<FileCopy>() ).DestinationFileName );
    Assert.Equal( new[] { "<SystemFolder>\\example.dll" }, read.DllsToRegister.Cast<string>() );
    // Registry values come back in the order added and keep their types: string, int and byte
    // array.
    Assert.Equal( new object[] { "<DestinationFolder>", 3, new byte[] { 1, 0, 255 } }, read.RegistryKeys.Cast<RegistryKey>().Select( k => k.Value ) );
    Assert.Equal( "Example", read.ProgramGroup.Title );
    Assert.Equal( "Read me", Assert.Single( read.ProgramGroup.Items.Cast<ProgramGroupItem>() ).Description );
    Assert.Equal( "Example file", Assert.Single( read.ExtensionsToAssociate.Cast<ExtensionAssociation>() ).Description );
    Assert.True( read.DeleteUnzippedFiles );
  }

  [Fact]
  public void IconIsWrittenOverTheModulesIconImageAndArchiveReadsBack()
  {
    byte[] module = File.ReadAllBytes( StandInModule() );
    var sfx = new XceedSfxPrefix( new DiskFile( StandInModule() ) );
    sfx.DialogStrings[ DialogStrings.Title ] = "Setup with an icon";
    sfx.Icon = MakeIcon( 32 );

    // As the .ico file holds it: a 22-byte directory, the 24 bytes of bitmap header the module's image
    // is found by, then the 720 bytes written over the module's.
    var saved = new MemoryStream();
    sfx.Icon.Save( saved );
    byte[] icon = saved.ToArray();
    byte[] expected = ( byte[] )module.Clone();
    // Copies, from offset 46 (22 + 24), the 720 bytes that follow the matched header; for 32 by 32
    // that is 16 header bytes + 64 palette + 512 + 128 mask bytes.
    Array.Copy( icon, 46, expected, module.AsSpan().IndexOf( icon.AsSpan( 22, 24 ) ) + 24, 720 );

    string zipPath = Path.Combine( m_folder, "icon.exe" );
    var archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.SfxPrefix = sfx;
    this.AddItems( archive );

    // The written module must equal the module read in, except for those 720 bytes.
    Assert.Equal( expected, File.ReadAllBytes( zipPath ).Take( module.Length ) );
    AssertItemsExtract( zipPath );
    var read = Assert.IsType<XceedSfxPrefix>( Reopen( zipPath ).SfxPrefix );
    Assert.Equal( "Setup with an icon", read.DialogStrings[ DialogStrings.Title ] );
  }

  [Fact]
  public void ModuleWithoutSignatureGivesPlainSfxPrefix()
  {
    string modulePath = Path.Combine( m_folder, "other.bin" );
    // 300 bytes of 0x4D carry no signature that XceedSfxPrefix accepts.
    File.WriteAllBytes( modulePath, Enumerable.Repeat( ( byte )0x4D, 300 ).ToArray() );
    Assert.Throws<InvalidSfxModuleException>( () => new XceedSfxPrefix( new DiskFile( modulePath ) ) );

    string zipPath = Path.Combine( m_folder, "plain.exe" );
    var archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.SfxPrefix = new SfxPrefix( new DiskFile( modulePath ) );
    this.AddItems( archive );

    SfxPrefix read = Reopen( zipPath ).SfxPrefix;
    Assert.IsType<SfxPrefix>( read );
    // SourceModuleSize reads back as the 300 bytes of the module.
    Assert.Equal( 300, read.SourceModuleSize );
    AssertItemsExtract( zipPath );
  }

  [Fact]
  public void IconThatIsNot32By32GivesArgumentException()
  {
    var sfx = new XceedSfxPrefix( new DiskFile( StandInModule() ) );
    // The setter refuses a 16 by 16 icon.
    Assert.Throws<ArgumentException>( () => sfx.Icon = MakeIcon( 16 ) );
  }
}
