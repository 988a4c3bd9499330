/*
 * Checks that licensed entry points throw LicenseException while the static licence list held by
 * Licenser is empty, and that setting an empty or malformed key neither succeeds nor unlocks them.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using Xceed.Compression;
using Xunit;

namespace Xceed.Tests;

/// <summary>
/// With parallel runs turned off, other test collections do not read the licence list while these
/// tests have emptied it.
/// </summary>
[CollectionDefinition( "Licensing", DisableParallelization = true )]
public class LicensingCollection
{
}

// Runs with no licence record registered: the records other test classes put in are taken out for the test.
[Collection( "Licensing" )]
public class LicensingTests
{
  private static void WithoutRecords( Action test )
  {
    // Reaches the private static list by reflection; holding its SyncRoot for the whole test
    // blocks other code that takes the same lock.
    IList list = ( IList )typeof( Licenser ).GetField( "LicenseList", BindingFlags.Static | BindingFlags.NonPublic ).GetValue( null );
    lock( ( ( ICollection )list ).SyncRoot )
    {
      object[] records = list.Cast<object>().ToArray();
      list.Clear();
      try
      {
        test();
      }
      finally
      {
        // Cleared before restoring, so anything the test added is dropped and the saved records
        // come back in their old order.
        list.Clear();
        foreach( object record in records )
          list.Add( record );
      }
    }
  }

  [Fact]
  public void CompressorRefusedWithoutLicence()
  {
    WithoutRecords( () => Assert.Throws<LicenseException>( () => CompressorFactory.CreateLzmaCompressor() ) );
  }

  [Fact]
  public void CompressedStreamRefusedWithoutLicenceWhateverTheMethod()
  {
    WithoutRecords( () => Assert.Throws<LicenseException>( () => new CompressedStream( new MemoryStream(), CompressionMethod.Stored, CompressionLevel.Normal ) ) );
  }

  [Theory]
  [InlineData( "" )]
  [InlineData( "ABCDE-FGHJK-LMNPQ-R" )]
  public void LicenseKeyRefusesEmptyOrMalformedKeys( string key )
  {
    WithoutRecords( () =>
    {
      Assert.Throws<LicenseException>( () => Licenser.LicenseKey = key );
      Assert.Throws<LicenseException>( () => CompressorFactory.CreateLzmaCompressor() );
    } );
  }
}
