/*
 * Keeps the process-wide list of accepted licenses and answers the library's checks from it.
 * Setting LicenseKey builds a license through ZipLicense, replaces any recorded license of the
 * same product and version, then passes the key on to the FileSystem and Compression licensers.
 * The internal checks read the list, first creating a license from an empty key when none is
 * recorded outside design time. Feature checks compare the recorded versions with the version that
 * introduced each feature.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;

namespace Xceed.Zip
{
  internal enum FeatureID
  {
    Deflate64,
    BZip2_BWT,
    PPMd,
    Spanning,
    Sfx,
    WinZipAes,
    Zip64
  }

  public static class Licenser
  {
    #region public properties

    // This should be set once, before using the Zip library. The key is handed on
    // to the FileSystem and Compression libraries the Zip library is built on.
    public static string LicenseKey
    {
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        // If building the license throws, the key is neither stored nor passed on.
        CreateLicense( value );
        _licenseKey = value;

        Xceed.FileSystem.Licenser.LicenseKey = value;
        Xceed.Compression.Licenser.LicenseKey = value;
      }

      get
      {
        return _licenseKey;
      }
    }
    #endregion public properties

    internal static void VerifyLicense()
    {
      // At design time an empty list is allowed and stays empty: the feature check then passes,
      // IsTrial is true and AllowExtraHeaders is false.
      if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
      {
        CreateLicense( String.Empty );
      }
    }

    internal static void VerifyLicense( FeatureID featureId )
    {
      VerifyLicense();

      // Once the call above returns, the list can be empty only at design time, where feature
      // checks are skipped.
      if( LicenseList.Count == 0 )
        return;

      String feature = null;

      switch( featureId )
      {
        case FeatureID.Deflate64:
          if( !Allows( 2, 0 ) )
            feature = "Deflate64 feature available in Xceed Zip for .NET v2.0 or higher";

          break;
        case FeatureID.BZip2_BWT:
          if( !Allows( 3, 4 ) )
            feature = "BZip2 and BWT feature available in Xceed Zip for .NET v3.4 or higher";

          break;
        case FeatureID.PPMd:
          if( !Allows( 3, 5 ) )
            feature = "PPMd feature available in Xceed Zip for .NET v3.5 or higher";

          break;
        // The other four features get no version check.
        default:
          return;
      }

      if( feature != null )
      {
        // The most recently added license is the one whose version the message names.
        XceedLicense license = LicenseList[ LicenseList.Count - 1 ];
        ThrowException.ThrowLicenseException( null, null, String.Concat( "You are using a v", license.VersionMajor, ".", license.VersionMinor, " registered license key but are accessing the ", feature, "." ) );
      }
    }

    internal static bool IsTrial
    {
      get
      {
        VerifyLicense();

        // True only when every recorded license is a trial; with an empty list the loop finds none
        // and the result is true.
        foreach( XceedLicense license in LicenseList )
        {
          if( !license.IsTrial )
            return false;
        }

        return true;
      }
    }

    internal static bool AllowExtraHeaders
    {
      get
      {
        return ( LicenseList.Count > 0 );
      }
    }

    private static bool Allows( int major, int minor )
    {
      foreach( XceedLicense license in LicenseList )
      {
        // One qualifying license is enough. Example: a 3.4 license passes Allows(3, 4) and
        // Allows(2, 0) but fails Allows(3, 5), since the majors are equal and 4 < 5.
        if( ( license.VersionMajor > major ) || ( ( license.VersionMajor == major ) && ( license.VersionMinor >= minor ) ) )
          return true;
      }

      return false;
    }

    private static void CreateLicense( String licenseKey )
    {
      XceedLicense license = ZipLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      // Replacing an entry of the same product and version keeps repeated settings of one key from
      // growing the list, and the new license goes to the end. The break is needed because
      // continuing a foreach over a modified List throws.
      lock( ( ( ICollection )LicenseList ).SyncRoot )
      {
        foreach( XceedLicense licenseListLicense in LicenseList )
        {
          if( ( licenseListLicense.Product == license.Product ) &&
                 ( licenseListLicense.VersionMajor == license.VersionMajor ) &&
                 ( licenseListLicense.VersionMinor == license.VersionMinor ) ) // Same product and version.
          {
            LicenseList.Remove( licenseListLicense );
            break;
          }
        }

        LicenseList.Add( license );
      }
    }

    static private List<XceedLicense> LicenseList = new List<XceedLicense>();
    static private String _licenseKey = String.Empty;
  }
}
