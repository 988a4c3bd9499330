/*
 * Keeps a process-wide list of FileSystem licenses built from keys. The list holds at most one
 * license per product and major/minor version, and the most recent key replaces an earlier match.
 */
namespace Xceed.FileSystem
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;

  using Xceed.Utils.Licensing;

  public static class Licenser
  {
    #region LicenseKey

    static private List<XceedLicense> LicenseList = new List<XceedLicense>();
    static private string _licenseKey = string.Empty;

    static public string LicenseKey
    {
      get
      {
        return _licenseKey;
      }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        // The license is built before the key is stored, so a key that makes CreateLicense throw
        // leaves LicenseKey unchanged.
        CreateNewLicense( value );

        _licenseKey = value;
      }
    }

    static internal void VerifyLicense()
    {
      // When no key has been set, an empty-key license is registered on the first verification,
      // except at design time.
      if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
      {
        CreateNewLicense( string.Empty );
      }
    }

    static private void CreateNewLicense( string licenseKey )
    {
      XceedLicense newLicense = FileSystemLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      lock( ( LicenseList as System.Collections.ICollection ).SyncRoot )
      {
        foreach( FileSystemLicense fslicense in LicenseList )
        {
          if( ( fslicense.Product == newLicense.Product )
            && ( fslicense.VersionMajor == newLicense.VersionMajor )
            && ( fslicense.VersionMinor == newLicense.VersionMinor ) )
          {
            // Breaking right after Remove is required, because changing a List<T> invalidates the
            // running foreach enumerator.
            LicenseList.Remove( fslicense );
            break;
          }
        }

        LicenseList.Add( newLicense );
      }
    }

    #endregion LicenseKey
  }
}
