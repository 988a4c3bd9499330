/*
 * Zips small disk trees with a default password through folder copying, or writes items one at a
 * time through ZippedFile.OpenWrite, then reads each archive back both through ZipArchive and
 * through SharpCompress opened on the same path. Data makes deterministic content. MakeTree writes
 * that content under m_temp and returns the expected bytes by relative name. Zip copies the tree
 * into a new encrypted archive, and AssertReadsBack compares every item from both readers with the
 * expected bytes. Each test and theory case builds its folder and zip name from its own arguments,
 * so the cases never share an archive.
 */
using System.Text;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;
using SharpZip = SharpCompress.Archives.Zip.ZipArchive;
using SharpReaderOptions = SharpCompress.Readers.ReaderOptions;

namespace Xceed.Tests;

// Encrypted zip items: the traditional PKWARE encryption (Compatible) and WinZip AES, written and
// read through ZipArchive and ZippedFile, and checked against SharpCompress.
public class ZipEncryptionTests : TempFolderTests
{
  /// <summary>
  /// Gives the same bytes for the same seed. Every seventh byte (index 0, 7, 14…) is random, and
  /// the rest step through lowercase letters, changing letter every 13 bytes, so the data
  /// compresses but is not uniform. For example, index 13 gives 'a' + 1 = 'b', and index 26 gives
  /// 'c'.
  /// </summary>
  private static byte[] Data( int size, int seed )
  {
    byte[] data = new byte[ size ];
    Random random = new Random( seed );
    for( int i = 0; i < size; i++ )
      data[ i ] = ( byte )( ( i % 7 == 0 ) ? random.Next( 256 ) : 'a' + ( i / 13 ) % 26 );
    return data;
  }

  /// <summary>
  /// Takes ownership of the stream and disposes it, so callers can pass an OpenRead result inline;
  /// returns all bytes up to its end.
  /// </summary>
  private static byte[] Read( Stream stream )
  {
    using( stream )
    using( MemoryStream memory = new MemoryStream() )
    {
      stream.CopyTo( memory );
      return memory.ToArray();
    }
  }

  // A disk tree of three files; returns the expected bytes by relative name.
  private Dictionary<string, byte[]> MakeTree( string name )
  {
    // The keys use '/' and serve both as disk paths under the tree folder and as the item names
    // looked up in the archive later; the 70000-byte and zero-length files cover a larger item and
    // an empty one.
    Dictionary<string, byte[]> files = new Dictionary<string, byte[]>
    {
      { "a.txt", Data( 5000, 1 ) },
      { "sub/b.bin", Data( 70000, 2 ) },
      { "sub/empty.txt", new byte[ 0 ] },
    };

    foreach( KeyValuePair<string, byte[]> file in files )
    {
      string path = Path.Combine( m_temp, name, file.Key );
      // Creates sub before the files inside it are written.
      Directory.CreateDirectory( Path.GetDirectoryName( path ) );
      File.WriteAllBytes( path, file.Value );
    }

    return files;
  }

  /// <summary>
  /// The password, method and strength are set as archive defaults before CopyFilesTo, so every
  /// copied item is written with them; the archive lands beside the tree as name + ".zip".
  /// </summary>
  private string Zip( string name, EncryptionMethod method, int strength, out Dictionary<string, byte[]> files )
  {
    files = this.MakeTree( name );
    string zipPath = Path.Combine( m_temp, name + ".zip" );

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.DefaultEncryptionPassword = "s3cret";
    archive.DefaultEncryptionMethod = method;
    archive.DefaultEncryptionStrength = strength;
    new DiskFolder( Path.Combine( m_temp, name ) ).CopyFilesTo( archive, true, true );

    return zipPath;
  }

  /// <summary>
  /// A fresh ZipArchive with the default decryption password must return each expected item by
  /// name. Then SharpCompress must list exactly the same file names, with directory entries
  /// excluded, and give the same bytes for each.
  /// </summary>
  private static void AssertReadsBack( string zipPath, Dictionary<string, byte[]> files, string password )
  {
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.DefaultDecryptionPassword = password;

    foreach( KeyValuePair<string, byte[]> file in files )
      Assert.Equal( file.Value, Read( archive.GetFile( file.Key ).OpenRead() ) );

    using( SharpZip sharp = SharpZip.Open( zipPath, new SharpReaderOptions { Password = password } ) )
    {
      // Both sequences are sorted, so entry order in the archive does not affect the comparison.
      Assert.Equal( files.Keys.OrderBy( k => k ), sharp.Entries.Where( e => !e.IsDirectory ).Select( e => e.Key ).OrderBy( k => k ) );

      foreach( var entry in sharp.Entries.Where( e => !e.IsDirectory ) )
        Assert.Equal( files[ entry.Key ], Read( entry.OpenEntryStream() ) );
    }
  }

  [Fact]
  public void Compatible_DefaultPassword_CopyFilesTo_ReadsBackAndInSharpCompress()
  {
    string zipPath = this.Zip( "compatible", EncryptionMethod.Compatible, 256, out Dictionary<string, byte[]> files );

    AssertReadsBack( zipPath, files, "s3cret" );
  }

  [Theory]
  [InlineData( 128 )]
  [InlineData( 192 )]
  [InlineData( 256 )]
  public void WinZipAes_EachStrength_CopyFilesTo_ReadsBackAndInSharpCompress( int strength )
  {
    // Each strength gets its own tree and archive, for example aes192 and aes192.zip.
    string zipPath = this.Zip( "aes" + strength, EncryptionMethod.WinZipAes, strength, out Dictionary<string, byte[]> files );

    AssertReadsBack( zipPath, files, "s3cret" );
  }

  [Fact]
  public void ZippedFile_OpenWriteAndOpenRead_ItemsWithTheirOwnPasswords()
  {
    string zipPath = Path.Combine( m_temp, "items.zip" );
    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );

    // The empty password leaves plain.txt unencrypted, which the Encrypted check below relies on.
    // The other items mix both encryption methods with Stored, Deflated and LZMA compression, and
    // strength 128 is passed for all of them.
    var items = new[]
    {
      ( Name: "plain.txt", Password: "", Method: EncryptionMethod.Compatible, Compression: CompressionMethod.Deflated, Data: Data( 3000, 3 ) ),
      ( Name: "zcrypt.txt", Password: "one", Method: EncryptionMethod.Compatible, Compression: CompressionMethod.Stored, Data: Data( 3000, 4 ) ),
      ( Name: "aes.txt", Password: "two", Method: EncryptionMethod.WinZipAes, Compression: CompressionMethod.Deflated, Data: Data( 40000, 5 ) ),
      ( Name: "lzma.txt", Password: "three", Method: EncryptionMethod.Compatible, Compression: CompressionMethod.LZMA, Data: Data( 2000, 6 ) ),
    };

    foreach( var item in items )
    {
      ZippedFile file = ( ZippedFile )archive.CreateFile( item.Name, true );
      using( Stream stream = file.OpenWrite( item.Compression, CompressionLevel.Normal, item.Password, item.Method, 128 ) )
        stream.Write( item.Data, 0, item.Data.Length );
    }

    // A new ZipArchive on the same file reads what the writes left on disk rather than the first
    // instance's state.
    archive = new ZipArchive( new DiskFile( zipPath ) );
    foreach( var item in items )
    {
      ZippedFile file = ( ZippedFile )archive.GetFile( item.Name );
      Assert.Equal( item.Password.Length > 0, file.Encrypted );
      Assert.Equal( item.Data, Read( file.OpenRead( item.Password ) ) );
    }

    // SharpCompress gets only the AES item's password, so only aes.txt is read through it.
    using( SharpZip sharp = SharpZip.Open( zipPath, new SharpReaderOptions { Password = "two" } ) )
      Assert.Equal( items[ 2 ].Data, Read( sharp.Entries.Single( e => e.Key == "aes.txt" ).OpenEntryStream() ) );
  }

  // Written by Info-ZIP's "zip -P pw": t.txt holds three lines of "hello zipcrypto from info-zip".
  private const string InfoZipEncrypted =
    "UEsDBBQACQAIALV0il1V979TLgAAAFoAAAAFABwAdC50eHRVVAkAAzW5Gms1uRprdXgLAAEEAAAAAAQAAAAACO13lPtqOuNNGJoWulRSTKQNL/AYf6DBKJJWuwpbSy9rqZYGXslFDf873feTqFBL" +
    "BwhV979TLgAAAFoAAABQSwECHgMUAAkACAC1dIpdVfe/Uy4AAABaAAAABQAYAAAAAAABAAAApIEAAAAAdC50eHRVVAUAAzW5Gmt1eAsAAQQAAAAABAAAAABQSwUGAAAAAAEAAQBLAAAAfQAAAAAA";

  [Fact]
  public void Compatible_ReadsAnItemEncryptedByInfoZip()
  {
    string zipPath = Path.Combine( m_temp, "infozip.zip" );
    // The embedded archive is written to disk first, because ZipArchive is opened on a DiskFile.
    File.WriteAllBytes( zipPath, Convert.FromBase64String( InfoZipEncrypted ) );

    ZippedFile file = ( ZippedFile )new ZipArchive( new DiskFile( zipPath ) ).GetFile( "t.txt" );

    Assert.True( file.Encrypted );
    Assert.Equal( string.Concat( Enumerable.Repeat( "hello zipcrypto from info-zip\n", 3 ) ), Encoding.ASCII.GetString( Read( file.OpenRead( "pw" ) ) ) );
  }

  [Theory]
  [InlineData( EncryptionMethod.Compatible )]
  [InlineData( EncryptionMethod.WinZipAes )]
  public void WrongPassword_GivesInvalidDecryptionPasswordException( EncryptionMethod method )
  {
    // The archive is written with the right password; only the reading archive below gets a wrong
    // one.
    string zipPath = this.Zip( "wrong" + method, method, 256, out Dictionary<string, byte[]> files );

    ZipArchive archive = new ZipArchive( new DiskFile( zipPath ) );
    archive.DefaultDecryptionPassword = "not the password";

    Assert.Throws<InvalidDecryptionPasswordException>( () => Read( archive.GetFile( "a.txt" ).OpenRead() ) );
    // The second check goes through ZippedFile.OpenRead with an empty password argument, on the
    // file inside sub.
    Assert.Throws<InvalidDecryptionPasswordException>( () => Read( ( ( ZippedFile )archive.GetFile( "sub/b.bin" ) ).OpenRead( "" ) ) );
  }
}
