using System;
using System.ComponentModel;
using System.IO;
using Xceed.Zip;

// Zips files and folders with QuickZip and lists the zip file's contents.
// Usage: dotnet run --project example -- <licence key> <zip file> <file or folder>...
internal static class Program
{
  private static int Main( string[] args )
  {
    if( args.Length < 3 )
    {
      Console.Error.WriteLine( "Usage: Xceed.Zip.Example <licence key> <zip file> <file or folder>..." );
      return 2;
    }

    try
    {
      Licenser.LicenseKey = args[ 0 ];
    }
    catch( LicenseException exception )
    {
      Console.Error.WriteLine( exception.Message );
      return 1;
    }

    string[] filesToZip = new string[ args.Length - 2 ];

    for( int i = 2; i < args.Length; i++ )
    {
      // A folder is zipped with everything under it.
      filesToZip[ i - 2 ] = Directory.Exists( args[ i ] ) ? Path.Combine( Path.GetFullPath( args[ i ] ), "*" ) : Path.GetFullPath( args[ i ] );
    }

    string zipFileName = Path.GetFullPath( args[ 1 ] );
    QuickZip.Zip( zipFileName, true, true, false, filesToZip );

    foreach( QuickZipItem item in QuickZip.GetZipContents( zipFileName, "*" ) )
      Console.WriteLine( "{0,10} {1,10} {2:yyyy-MM-dd HH:mm}  {3}", item.Size, item.CompressedSize, item.LastWriteDateTime, item.FullName );

    return 0;
  }
}
