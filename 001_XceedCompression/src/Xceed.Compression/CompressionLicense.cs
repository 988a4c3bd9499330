/*
 * Builds the license object kept by the licensing code for this library. A factory method
 * initializes a new instance from a key and returns it only when a key survives initialization.
 * Two overrides tell the shared base class which product and version pairs it accepts and which
 * type it licenses.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.Compression
{
  internal class CompressionLicense : XceedLicense
  {
    /// <summary>
    /// Returns null instead of a license when Initialize leaves LicenseKey null or empty, so
    /// callers must check the result before using it.
    /// </summary>
    public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
    {
      XceedLicense license = new CompressionLicense();
      license.Initialize( licenseKey, licenserType );

      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;

      return license;
    }


    /// <summary>
    /// Private so that instances come only through CreateLicense, which always runs Initialize.
    /// </summary>
    private CompressionLicense()
    {
    }


    protected override Xceed.Utils.Licensing.XceedLicense.ProductVersion[] AllowedVersions
    {
      get
      {
        // 6.1 and higher
        return new XceedLicense.ProductVersion[] {
          new XceedLicense.ProductVersion( Xceed.Utils.Licensing.LicenseProduct.XceedZipNET,             new XceedLicense.VersionNumber( "6.1" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
          new XceedLicense.ProductVersion( Xceed.Utils.Licensing.LicenseProduct.XceedFtpNET,             new XceedLicense.VersionNumber( "6.1" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
          new XceedLicense.ProductVersion( Xceed.Utils.Licensing.LicenseProduct.XceedSFtpNET,            new XceedLicense.VersionNumber( "6.1" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
          new XceedLicense.ProductVersion( Xceed.Utils.Licensing.LicenseProduct.XceedZipNETSfx,          new XceedLicense.VersionNumber( "6.1" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
          new XceedLicense.ProductVersion( Xceed.Utils.Licensing.LicenseProduct.XceedRealTimeZipNET,     new XceedLicense.VersionNumber( "6.1" ), new XceedLicense.VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
          };
      }
    }

    /// <summary>
    /// Returns the same type that Licenser passes as licenserType when it creates licenses.
    /// </summary>
    protected override Type LicenseeType
    {
      get
      {
        return typeof( Licenser );
      }
    }
  }
}
