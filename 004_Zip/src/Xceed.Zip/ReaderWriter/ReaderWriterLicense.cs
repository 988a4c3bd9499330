/*
 * Builds the license object for the reader and writer. CreateLicense initializes a new instance
 * with the given key and licenser type, and returns null when the resulting key is null or empty.
 * AllowedVersions lists two products with their version bounds, and Licenser is the licensee type.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.Zip.ReaderWriter
{
  internal class ReaderWriterLicense : XceedLicense
  {
    /// <summary>
    /// Private, so instances come only from CreateLicense.
    /// </summary>
    private ReaderWriterLicense()
    {
    }

    // Table of allowed products and versions, for this product type.
    protected override ProductVersion[] AllowedVersions
    {
      get
      {
        return new ProductVersion[]
        {
          new ProductVersion( LicenseProduct.XceedRealTimeZipNET, new VersionNumber( "6.1" ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
          new ProductVersion( LicenseProduct.XceedZipNET, new VersionNumber( "6.1" ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
        };
      }
    }

    protected override Type LicenseeType
    {
      get
      {
        return typeof( Licenser );
      }
    }

    // Create the license instance.
    public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
    {
      XceedLicense license = new ReaderWriterLicense();
      license.Initialize( licenseKey, licenserType );

      // Don't return it if it's empty.
      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;
      else
        return license;
    }
  }
}
