/*
 * Builds licenses for this library from a key and tells the base license class which product
 * licenses and version ranges it accepts. CreateLicense is the only way to get an instance: it
 * initializes a new license with the key and the licenser type, and it rejects the result if no
 * key remains.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.FileSystem
{
  class FileSystemLicense : XceedLicense
  {
    public static Xceed.Utils.Licensing.XceedLicense
      CreateLicense( string licenseKey, Type licenserType )
    {
      Xceed.Utils.Licensing.XceedLicense license =
        new FileSystemLicense();
      license.Initialize( licenseKey, licenserType );

      // Callers get null instead of a license when initialization leaves the key null or empty, so
      // they must check the result.
      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;

      return license;
    }

    /// <summary>
    /// Private so every instance goes through CreateLicense and is always initialized before use.
    /// </summary>
    private FileSystemLicense() { }

    protected override ProductVersion[] AllowedVersions
    {
      get
      {
        // Returns a new array on each read, one entry per accepted product.
        return new ProductVersion[] {
          new ProductVersion(
              LicenseProduct.XceedZipNET
            , new VersionNumber( "6.1" )
            , new VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
          , new ProductVersion(
              LicenseProduct.XceedFtpNET
            , new VersionNumber( "6.1" )
            , new VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
          , new ProductVersion(
              LicenseProduct.XceedSFtpNET
            , new VersionNumber( "6.1" )
            , new VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
          , new ProductVersion(
              LicenseProduct.XceedZipNETSfx
            , new VersionNumber( "6.1" )
            , new VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
          , new ProductVersion(
              LicenseProduct.XceedUploadSilverlight
            , new VersionNumber( _XceedVersionInfo.UploadLatestVersion )
            , new VersionNumber( _XceedVersionInfo.UploadMinVersion )
            , false )
          , new ProductVersion(
              LicenseProduct.XceedUploadPhone
            , new VersionNumber( _XceedVersionInfo.UploadLatestVersion )
            , new VersionNumber( _XceedVersionInfo.UploadMinVersion )
            , false )};
      }
    }

    protected override Type LicenseeType
    {
      get
      {
        return typeof( Licenser );
      }
    }
  }
}
