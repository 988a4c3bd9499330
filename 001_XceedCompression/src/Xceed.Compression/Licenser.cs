/*
 * Holds the process-wide list of licenses and answers whether a compression feature may be used.
 * Setting LicenseKey builds a license through CompressionLicense and adds it to the list.
 * Constructors of the compressors and decompressors call VerifyLicense, which adds a license from
 * an empty key when the list is empty outside design time. For a feature ID, it then asks the
 * matching Allow property. Each Allow property returns true as soon as any license in the list
 * qualifies by product and version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Xceed.Compression;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;

namespace Xceed.Compression
{
  public static class Licenser
  {
    #region public properties

    // This should be set once, before using the Compression library.
    public static string LicenseKey
    {
      // The null check runs before CreateLicense, and _licenseKey is assigned only after
      // CreateLicense returns, so a key whose license build throws is never stored.
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        CreateLicense( value );
        _licenseKey = value;
      }

      get
      {
        return _licenseKey;
      }
    }
    #endregion public properties


    internal static void VerifyLicense()
    {
      // At design time with an empty list nothing is created, so the feature overload then returns
      // early without checking anything.
      if( ( LicenseList.Count == 0 ) && ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
      {
        CreateLicense( String.Empty );
      }
    }

    internal static void VerifyLicense( FeatureID featureId )
    {
      VerifyLicense();

      // The list can only still be empty in the design-time case, where no feature is refused.
      if( LicenseList.Count == 0 )
        return;

      String feature = null;

      switch( featureId )
      {
        case FeatureID.Deflate64:
          if( !AllowDeflate64 )
            feature = "Deflate64 feature available in Xceed Zip for .NET v2.0 or higher";

          break;
        case FeatureID.BWT_BZip2:
          if( !AllowBZip2_BWT )
            feature = "BZip2 and BWT feature available in Xceed Zip for .NET v3.4 or higher";

          break;
        case FeatureID.PPMd:
          if( !AllowPPMd )
            feature = "PPMd feature available in Xceed Zip for .NET v3.5 or higher";

          break;
        case FeatureID.LZMA:
          if( !AllowLZMA )
            feature = "LZMA compression is available in Xceed Zip for .NET v4.1 or higher";

          break;
        default:
          return;
      }

      if( feature != null )
      {
        // The message quotes the version of the last license in the list, which is the most
        // recently added one because CreateLicense appends.
        XceedLicense license = LicenseList[ LicenseList.Count - 1 ];
        ThrowException.ThrowLicenseException( null, null, String.Concat( "You are using a v", license.VersionMajor, ".", license.VersionMinor, " registered license key but are accessing the ", feature, "." ) );
      }
    }

    /// <summary>
    /// Each product group has its own threshold: some need major 2, some need major 3, one needs
    /// 3.5 or higher (major above 3, or major 3 with minor at least 5), one product qualifies at
    /// any version, and several need major 1.
    /// </summary>
    internal static Boolean AllowDeflate64
    {
      get
      {
        foreach( XceedLicense license in LicenseList )
        {
          LicenseProduct product = license.Product;
          switch( product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedZipNETCEstd2:
              if( license.VersionMajor >= 2 )
                return ( true );
              break;

            case LicenseProduct.XceedFtpNET:
              if( license.VersionMajor >= 3 )
                return ( true );

              break;

            case LicenseProduct.XceedFtpNETCF:
              if( ( license.VersionMajor > 3 ) || ( ( license.VersionMajor == 3 ) && license.VersionMinor >= 5 ) )
                return ( true );

              break;

            case LicenseProduct.XceedZipNETSfx:
              return ( true );

            case LicenseProduct.XceedRealTimeZipNET:
            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              if( license.VersionMajor >= 1 )
                return ( true );
              break;
          }
        }

        return ( false );
      }
    }

    /// <summary>
    /// Needs version 3.4 or higher for the first product group, so 3.4 and 4.0 pass while 3.3
    /// fails, and major 1 or higher for the second group; products outside both groups never
    /// qualify.
    /// </summary>
    internal static Boolean AllowBZip2_BWT
    {
      get
      {
        foreach( XceedLicense license in LicenseList )
        {
          LicenseProduct product = license.Product;
          switch( product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETCEstd2:
              if( ( license.VersionMajor > 3 ) ||
                    ( ( license.VersionMajor == 3 ) && license.VersionMinor >= 4 ) )
                return ( true );

              break;
            case LicenseProduct.XceedRealTimeZipNET:
            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              if( license.VersionMajor >= 1 )
                return ( true );
              break;
          }
        }

        return ( false );
      }
    }

    /// <summary>
    /// Uses the same scan with a 3.5 threshold for one group and 1.1 for a single product, where
    /// 1.0 fails and 1.1 and 2.0 pass; the rest need major 1.
    /// </summary>
    internal static Boolean AllowPPMd
    {
      get
      {
        foreach( XceedLicense license in LicenseList )
        {
          LicenseProduct product = license.Product;
          switch( product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETCEstd2:
              if( ( license.VersionMajor > 3 ) ||
                    ( ( license.VersionMajor == 3 ) && license.VersionMinor >= 5 ) )
                return ( true );

              break;
            case LicenseProduct.XceedRealTimeZipNET:
              if( ( license.VersionMajor > 1 ) ||
                    ( ( license.VersionMajor == 1 ) && license.VersionMinor >= 1 ) )
                return ( true );

              break;

            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              if( license.VersionMajor >= 1 )
                return ( true );
              break;
          }
        }

        return ( false );
      }
    }

    /// <summary>
    /// Threshold is 4.1 for the first group, so 4.0 fails while 4.1 and 5.0 pass, and major 1 for
    /// the second group.
    /// </summary>
    internal static Boolean AllowLZMA
    {
      get
      {
        foreach( XceedLicense license in LicenseList )
        {
          LicenseProduct product = license.Product;
          switch( product )
          {
            case LicenseProduct.XceedZipNET:
            case LicenseProduct.XceedZipNETCF:
            case LicenseProduct.XceedFtpNET:
            case LicenseProduct.XceedZipNETCEstd2:
              if( ( license.VersionMajor > 4 ) ||
                    ( ( license.VersionMajor == 4 ) && license.VersionMinor >= 1 ) )
                return ( true );

              break;

            case LicenseProduct.XceedRealTimeZipNET:
            case LicenseProduct.XceedRealTimeZipNETCF:
            case LicenseProduct.XceedRealTimeZipSilverlight:
            case LicenseProduct.XceedRealTimeZipPhone:
              if( license.VersionMajor >= 1 )
                return ( true );
              break;
          }
        }

        return ( false );
      }
    }


    /// <summary>
    /// Keeps at most one license per product and major.minor pair. A matching entry is removed
    /// before the new one is appended, so setting the same key twice leaves a single entry and
    /// moves it to the end.
    /// </summary>
    private static void CreateLicense( String licenseKey )
    {
      XceedLicense license = CompressionLicense.CreateLicense( licenseKey, typeof( Licenser ) );

      // Removing inside the foreach works only because the loop breaks right after, before the
      // enumerator advances.
      lock( ( ( ICollection ) LicenseList ).SyncRoot )
      {
        foreach( CompressionLicense licenseListLicense in LicenseList )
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

    /// <summary>
    /// Shared by all callers in the process; it starts empty, which is what makes the first
    /// VerifyLicense call create a license.
    /// </summary>
    static private List<XceedLicense> LicenseList = new List<XceedLicense>();
    static private String _licenseKey = String.Empty;
  }
}
