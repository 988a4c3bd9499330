using Xceed.FileSystem;
using Xceed.FileSystem.Windows;
using Xunit;

namespace Xceed.Tests;

// Xceed.FileSystem.Windows runs here on the kernel32 stand-in (stubs/kernel32), which maps
// \\?\ long paths and drive paths onto POSIX ones.
public class WindowsFileSystemTests : TempFolderTests
{
  [Fact]
  public void FolderTreeIsCreatedWrittenListedAndDeleted()
  {
    AbstractFolder tree = new WindowsDiskFolder( m_temp ).CreateFolder( "tree" );
    Write( tree.CreateFile( "a.txt", false ), "alpha" );
    Write( tree.CreateFile( "sub/b.txt", false ), "beta" );
    tree.CreateFolder( "sub/empty" );

    Assert.Equal( "beta", File.ReadAllText( Path.Combine( m_temp, "tree", "sub", "b.txt" ) ) );
    Assert.Equal( "alpha", Read( new WindowsDiskFile( Path.Combine( m_temp, "tree", "a.txt" ) ) ) );
    Assert.Equal( new[] { "a.txt", "b.txt" }, tree.GetFiles( true ).Select( f => f.Name ).OrderBy( n => n ) );
    Assert.Equal( new[] { "empty", "sub" }, tree.GetFolders( true ).Select( f => f.Name ).OrderBy( n => n ) );
    Assert.Equal( 5, tree.GetFile( "a.txt" ).Size );

    tree.Delete();

    Assert.False( tree.Exists );
    Assert.False( Directory.Exists( Path.Combine( m_temp, "tree" ) ) );
  }

  [Fact]
  public void TreeCopiesThroughMemoryAndBackAndItemsMoveWithTheirAttributesAndTimes()
  {
    AbstractFolder source = new WindowsDiskFolder( m_temp ).CreateFolder( "source" );
    AbstractFile a = source.CreateFile( "a.txt", false );
    Write( a, "alpha" );
    Write( source.CreateFile( "sub/b.txt", false ), "beta" );
    DateTime time = new DateTime( 2001, 2, 3, 4, 5, 6, DateTimeKind.Local );
    a.LastWriteDateTime = time;
    a.Attributes = FileAttributes.ReadOnly;

    AbstractFile reread = new WindowsDiskFile( a.FullName );
    Assert.Equal( time, reread.LastWriteDateTime );
    Assert.Equal( FileAttributes.ReadOnly, reread.Attributes & FileAttributes.ReadOnly );

    MemoryFolder memory = new MemoryFolder( "wfs" + Guid.NewGuid().ToString( "N" ), "/" );
    source.CopyFilesTo( memory, true, false );
    Assert.Equal( "beta", Read( memory.GetFile( "sub/b.txt" ) ) );

    AbstractFolder back = new WindowsDiskFolder( Path.Combine( m_temp, "back" ) );
    memory.CopyFilesTo( back, true, false );
    AbstractFile copied = back.GetFile( "a.txt" );
    Assert.Equal( "alpha", Read( copied ) );
    Assert.Equal( "beta", File.ReadAllText( Path.Combine( m_temp, "back", "sub", "b.txt" ) ) );
    Assert.Equal( time, copied.LastWriteDateTime );
    Assert.Equal( FileAttributes.ReadOnly, copied.Attributes & FileAttributes.ReadOnly );

    AbstractFile b = back.GetFile( "sub/b.txt" );
    b.MoveTo( back, false );
    // The moved source pointed at the destination: it still existed, and deleting it deleted the moved file.
    Assert.False( b.Exists );
    AbstractFolder moved = back.GetFolder( "sub" );
    moved.Name = "renamed";

    Assert.Equal( "beta", File.ReadAllText( Path.Combine( m_temp, "back", "b.txt" ) ) );
    Assert.True( Directory.Exists( Path.Combine( m_temp, "back", "renamed" ) ) );
    Assert.False( Directory.Exists( Path.Combine( m_temp, "back", "sub" ) ) );
  }

  [Fact]
  public void PathLongerThan260CharactersWorksEndToEnd()
  {
    string deep = m_temp;
    for( int i = 0; i < 5; i++ )
      deep = Path.Combine( deep, new string( ( char )( 'a' + i ), 60 ) );

    AbstractFolder folder = new WindowsDiskFolder( deep );
    folder.Create();
    AbstractFile file = folder.CreateFile( "long.txt", false );
    Write( file, "deep" );

    Assert.True( file.FullName.Length > 260 );
    Assert.Equal( Path.Combine( deep, "long.txt" ), file.FullName );
    Assert.Equal( "deep", Read( new WindowsDiskFile( file.FullName ) ) );
    Assert.Equal( new[] { file.FullName }, new WindowsDiskFolder( m_temp ).GetFiles( true ).Select( f => f.FullName ) );

    new WindowsDiskFolder( Path.Combine( m_temp, "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" ) ).Delete();
    Assert.Empty( Directory.GetFileSystemEntries( m_temp ) );
  }

  [Fact]
  public void ItemsAtTheTopHaveTheRootAsParent()
  {
    // Drive paths map onto the POSIX root: C:\tmp is /tmp, whose parent is the root, not "C:".
    string top = m_temp.Split( '/' )[ 1 ];

    Assert.Equal( "/", new WindowsDiskFolder( @"C:\" + top ).ParentFolder.FullName );
    Assert.Equal( "/", new WindowsDiskFile( @"C:\" + top + ".txt" ).ParentFolder.FullName );
  }

  [Fact]
  public void RootListsLikeAnyOtherFolder()
  {
    string top = m_temp.Split( '/' )[ 1 ];
    AbstractFolder root = new WindowsDiskFolder( @"C:\" + top ).ParentFolder;

    Assert.Equal( new DiskFolder( "/" ).GetFolders( false ).Select( f => f.FullName ).OrderBy( n => n ), root.GetFolders( false ).Select( f => f.FullName ).OrderBy( n => n ) );
    Assert.Equal( new DiskFolder( "/" ).GetFiles( false ).Select( f => f.FullName ).OrderBy( n => n ), new WindowsDiskFolder( "/" ).GetFiles( false ).Select( f => f.FullName ).OrderBy( n => n ) );
  }

  [Fact]
  public void MissingFileGivesItemDoesNotExist()
  {
    AbstractFile missing = new WindowsDiskFile( Path.Combine( m_temp, "missing.txt" ) );

    Assert.False( missing.Exists );
    Assert.Throws<ItemDoesNotExistException>( () => missing.OpenRead() );
    Assert.Throws<ItemDoesNotExistException>( () => missing.Delete() );
  }
}
