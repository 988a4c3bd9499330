/*
 * Manages license keys for this assembly. Licenser keeps a static list of license objects, and
 * WindowsFileSystemLicense builds each one from a key and lists the product versions it accepts.
 * Setting LicenseKey builds a license, replaces any entry with the same product and major/minor
 * version, stores the key and forwards it to the base file system Licenser. VerifyLicense, called
 * from Win32IOHandler's constructor, adds an entry for an empty key when the list is empty and the
 * usage mode is not design time.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Xceed.Utils.Licensing;

namespace Xceed.FileSystem.Windows
{
  internal class WindowsFileSystemLicense : XceedLicense
  {
    public static XceedLicense CreateLicense( string licenseKey, Type licenserType )
    {
      XceedLicense license = new WindowsFileSystemLicense();
      license.Initialize( licenseKey, licenserType );

      // A license whose key comes back null or empty after Initialize is reported as null.
      if( license.LicenseKey == null || license.LicenseKey.Length == 0 )
        return null;

      return license;
    }

    private WindowsFileSystemLicense()
      : base()
    { }

    override protected XceedLicense.ProductVersion[] AllowedVersions
    {
      get
      {
        return WindowsFileSystemLicense.GetAllowedVersions();
      }
    }

    internal static XceedLicense.ProductVersion[] GetAllowedVersions()
    {
      // Four product entries, each built from BaseVersion and DMSMinVersion.
      return new XceedLicense.ProductVersion[]{
        new XceedLicense.ProductVersion( LicenseProduct.XceedZipNET, new VersionNumber( _XceedVersionInfo.BaseVersion ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
        new XceedLicense.ProductVersion( LicenseProduct.XceedZipNETSfx, new VersionNumber( _XceedVersionInfo.BaseVersion ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
        new XceedLicense.ProductVersion( LicenseProduct.XceedFtpNET, new VersionNumber( _XceedVersionInfo.BaseVersion ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) ),
        new XceedLicense.ProductVersion( LicenseProduct.XceedSFtpNET, new VersionNumber( _XceedVersionInfo.BaseVersion ), new VersionNumber( _XceedVersionInfo.DMSMinVersion ) )
      };
    }

    protected override System.Type LicenseeType
    {
      get { return typeof( Licenser ); }
    }
  }

  public static class Licenser
  {
    public static string LicenseKey
    {
      get
      {
        return _licenseKey;
      }
      set
      {
        // Null is rejected before any state changes. The license is built before the key is
        // stored, so a key that makes CreateNewLicense throw is never kept or forwarded.
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        CreateNewLicense( value );

        _licenseKey = value;

        Xceed.FileSystem.Licenser.LicenseKey = _licenseKey;
      }
    }

    internal static void VerifyLicense()
    {
      // If no license is available, create a non-licensed one.
      if( LicenseList.Count == 0 && LicenseManager.UsageMode != LicenseUsageMode.Designtime )
      {
        CreateNewLicense( String.Empty );
      }
    }

    private static void CreateNewLicense( string licenseKey )
    {
      XceedLicense license = WindowsFileSystemLicense.CreateLicense( licenseKey, typeof( Licenser ) );
      XceedLicense matchingLicense = null;

      // The list's SyncRoot guards the search-and-replace. Concurrent setters therefore cannot
      // both add an entry for the same product and major/minor version, and at most one such entry
      // stays in the list.
      lock( ( ( System.Collections.ICollection )LicenseList ).SyncRoot )
      {
        foreach( WindowsFileSystemLicense existing_license in LicenseList )
        {
          if( existing_license.Product == license.Product
            && existing_license.VersionMajor == license.VersionMajor
            && existing_license.VersionMinor == license.VersionMinor )
          {
            matchingLicense = existing_license;
            break;
          }
        }

        if( matchingLicense != null )
          LicenseList.Remove( matchingLicense );

        LicenseList.Add( license );
      }
    }

    private static List<XceedLicense> LicenseList = new List<XceedLicense>();
    private static string _licenseKey = string.Empty;
  }
}
