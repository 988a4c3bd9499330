/*
 * Defines the exception for malformed zip structure, the static license gate for the reader/writer
 * layer, the end-of-archive header record, and the per-item local header used when streaming
 * items. The Licenser keeps a process-wide list of licenses: setting LicenseKey registers one and
 * forwards the key to the compression Licenser, while VerifyLicense registers a default license
 * only when none exists outside design time. ZipEndHeader holds the end-of-central-directory and
 * Zip64 values in internal fields. ZipItemLocalHeader is either built by callers before writing an
 * item or filled from a ReaderWriterItemInfo when reading one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Licensing;
using Xceed.Utils.Paths;

namespace Xceed.Zip.ReaderWriter
{
    public class InvalidZipStructureException : ZipReaderException
    {
        /// <summary>
        /// Uses the fixed default message, which says both corruption and a non-zip input are
        /// possible causes.
        /// </summary>
        public InvalidZipStructureException()
           : base(m_defaultMessage)
        {
        }

        public InvalidZipStructureException(string message)
           : base(message)
        {
        }

        private const string m_defaultMessage = "The internal structure of the zip file is invalid. The file may be corrupted, or it may not be a zip file.";
    }
}

namespace Xceed.Zip.ReaderWriter
{
    public static class Licenser
    {
        public static string LicenseKey
        {
            get
            {
                return _licenseKey;
            }

            // The license is created before the key is stored, so if CreateLicense throws,
            // LicenseKey keeps its previous value and the compression layer is not updated.
            set
            {
                if( value == null )
                    throw new ArgumentNullException( "LicenseKey" );

                CreateLicense( value );

                _licenseKey = value;

                Xceed.Compression.Licenser.LicenseKey = _licenseKey;
            }
        }

        /// <summary>
        /// When the list is empty at run time, a license is created from an empty key, so a later
        /// check finds one registered and does nothing. At design time nothing is created.
        /// </summary>
        internal static void VerifyLicense()
        {
            if( ( m_licenseList.Count == 0 ) &&
                ( LicenseManager.UsageMode != LicenseUsageMode.Designtime ) )
            {
                CreateLicense( string.Empty );
            }
        }

        internal static void VerifyLicense( FeatureID featureId )
        {
            VerifyLicense();
        }

        /// <summary>
        /// Returns false as soon as any registered license is not a trial; with an empty list the
        /// loop never runs and the result is true.
        /// </summary>
        internal static bool IsTrial
        {
            get
            {
                foreach( ReaderWriterLicense license in m_licenseList )
                {
                    if( license.IsTrial == false )
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// At most one license per product and major/minor version is kept: a matching entry is
        /// removed and the new one appended, so setting a key twice for the same version replaces
        /// the first license instead of adding a duplicate.
        /// </summary>
        private static void CreateLicense( string licenseKey )
        {
            XceedLicense license = ReaderWriterLicense.CreateLicense( licenseKey, typeof( Licenser ) );

            lock( ( ( ICollection )m_licenseList ).SyncRoot )
            {
                foreach( ReaderWriterLicense item in m_licenseList )
                {
                    if( ( item.Product == license.Product ) &&
                        ( item.VersionMajor == license.VersionMajor ) &&
                        ( item.VersionMinor == license.VersionMinor ) )
                    {
                        m_licenseList.Remove( item );
                        // Leaving the loop right after Remove avoids continuing to enumerate a
                        // list that was just modified, which would throw.
                        break;
                    }
                }

                m_licenseList.Add( license );
            }
        }

        private static List<XceedLicense> m_licenseList = new List<XceedLicense>();
        private static string _licenseKey = string.Empty;
    }
}

namespace Xceed.Zip.ReaderWriter
{
    public class ZipEndHeader
    {
        public ZipEndHeader()
        {
        }

        public ZipEndHeader( string zipComment )
        {
            this.ZipComment = zipComment;
        }

        public string ZipComment
        {
            get
            {
                return m_zipComment;
            }

            // The limit is measured in bytes of the default encoding, not in characters, so
            // multi-byte text reaches it sooner; the byte count is also cached in
            // m_zipCommentLength.
            set
            {
                if( System.Text.Encoding.Default.GetByteCount( value ) > 65535 )
                    throw new ArgumentException( "The zip comment can not exceed 65535 characters." );

                m_zipCommentLength = checked( ( ushort )System.Text.Encoding.Default.GetByteCount( value ) );
                m_zipComment = value;
            }
        }

        /// <summary>
        /// These match the ZIP format's Zip64 end-of-central-directory record, its locator, and the
        /// classic end-of-central-directory record.
        /// </summary>
        internal const uint Zip64Signature = 0x06064B50;
        internal const uint Zip64LocatorSignature = 0x07064B50;
        internal const uint Signature = 0x06054B50;

        // Internal
        internal long m_currentOffset = 0;
        internal uint m_currentDiskNumber = uint.MaxValue;
        internal uint m_centralDiskNumber = 0;
        internal ulong m_nbCentralOnCurrDisk = 0;
        internal ulong m_nbCentralHeaders = 0;
        internal ulong m_centralDirSize = 0;
        internal long m_centralDirOffset = 0;
        internal ushort m_zipCommentLength = 0;
        internal string m_zipComment = string.Empty;

        // Zip64
        internal uint m_zip64EndHeaderDisk = 0;
        internal long m_zip64EndHeaderOffset = 0;
    }
}

namespace Xceed.Zip.ReaderWriter
{
    public class ZipItemLocalHeader
    {
        public ZipItemLocalHeader()
           : this( String.Empty )
        {
        }

        public ZipItemLocalHeader( string fileName )
           : this( fileName, CompressionMethod.Deflated, CompressionLevel.Normal )
        {
        }

        /// <summary>
        /// Defaults to Compatible encryption with an empty password.
        /// </summary>
        public ZipItemLocalHeader( string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel )
           : this( fileName, compressionMethod, compressionLevel, EncryptionMethod.Compatible, string.Empty )
        {
        }

        /// <summary>
        /// The raw name is stored first, so an empty or null name is kept as given; only a
        /// non-empty name goes through the FileName setter, where it is trimmed and normalized.
        /// </summary>
        public ZipItemLocalHeader( string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel,
              EncryptionMethod encryptionMethod, string encryptionPassword )
        {
            m_fileName = fileName;
            m_compressionMethod = compressionMethod;
            m_compressionLevel = compressionLevel;

            m_encryptionMethod = encryptionMethod;
            m_encryptionPassword = encryptionPassword;

            m_comment = string.Empty;

            // DateTime.Today gives midnight of the current local day, not the current time.
            m_lastWriteDateTime = DateTime.Today;

            if( !string.IsNullOrEmpty( fileName ) )
                this.FileName = fileName;
        }

        internal ZipItemLocalHeader( ReaderWriterItemInfo streamingInfo )
        {
            this.Initialize( streamingInfo );
        }

        /// <summary>
        /// Copies name, level, encryption, comment and date from the streaming info and translates
        /// its compression method into the public CompressionMethod.
        /// </summary>
        internal void Initialize( ReaderWriterItemInfo streamingInfo )
        {
            m_fileName = streamingInfo.FileName;
            m_compressionLevel = streamingInfo.CompressionLevel;

            switch( streamingInfo.CompressionMethod )
            {
                case ZipCompressionMethod.BWT:
                    m_compressionMethod = CompressionMethod.BWT;
                    break;

                case ZipCompressionMethod.BZip2:
                    m_compressionMethod = CompressionMethod.BZip2;
                    break;

                case ZipCompressionMethod.Deflated:
                    m_compressionMethod = CompressionMethod.Deflated;
                    break;

                case ZipCompressionMethod.Deflated64:
                    m_compressionMethod = CompressionMethod.Deflated64;
                    break;

                case ZipCompressionMethod.LZMA:
                    m_compressionMethod = CompressionMethod.LZMA;
                    break;

                case ZipCompressionMethod.Stored:
                    m_compressionMethod = CompressionMethod.Stored;
                    break;

                case ZipCompressionMethod.PPMd:
                    m_compressionMethod = CompressionMethod.PPMd;
                    break;

                // Any value without a case throws; the message uses the enum member name, or the
                // numeric text when the value is not a named member.
                default:
                    string exceptionMessage = null;
                    exceptionMessage = Enum.GetName( typeof( ZipCompressionMethod ), streamingInfo.CompressionMethod );

                    throw new ZipReaderException( "Compression method " + ( exceptionMessage != null ? exceptionMessage : streamingInfo.CompressionMethod.ToString() ) + " is not supported by " + this.GetType() );
            }

            m_encryptionMethod = streamingInfo.EncryptionMethod;

            m_comment = streamingInfo.FileComment;
            m_lastWriteDateTime = streamingInfo.LastModifiedDateTime;

            // When a descriptor header follows the data and the local header size is zero, the
            // size is treated as unknown and exposed as null instead of 0.
            if( ( streamingInfo.HasDescriptorHeader == true ) && ( streamingInfo.UncompressedSize == 0 ) )
                m_uncompressedSize = null;
            else
                m_uncompressedSize = streamingInfo.UncompressedSize;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy of all fields; every field is a value type or an
        /// immutable string.
        /// </summary>
        public ZipItemLocalHeader Clone()
        {
            return ( ZipItemLocalHeader )this.MemberwiseClone();
        }

        #region Public properties
        public CompressionMethod CompressionMethod
        {
            get
            {
                return m_compressionMethod;
            }
            set
            {
                m_compressionMethod = value;
            }
        }

        public CompressionLevel CompressionLevel
        {
            get
            {
                return m_compressionLevel;
            }
            set
            {
                m_compressionLevel = value;
            }
        }

        public string EncryptionPassword
        {
            get
            {
                return m_encryptionPassword;
            }
            set
            {
                m_encryptionPassword = value;
            }
        }

        public EncryptionMethod EncryptionMethod
        {
            get
            {
                return m_encryptionMethod;
            }
            set
            {
                m_encryptionMethod = value;
            }
        }

        public string FileName
        {
            get
            {
                return m_fileName;
            }
            // Normalization: whitespace is trimmed, every leading separator of either kind is
            // removed, then exactly one DirectorySeparatorChar is prepended. For example, two
            // separators followed by "a.txt" end as one separator then "a.txt". Each stage throws
            // if nothing is left.
            set
            {
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "FileName cannot be set to null or an empty string" );

                value = value.Trim();
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "After removing whitespace, FileName cannot be set to an empty string" );

                value = value.TrimStart( new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar } );
                if( string.IsNullOrEmpty( value ) )
                    throw new ArgumentNullException( "After removing leading folder separators, FileName cannot be set to an empty string" );

                m_fileName = Path.DirectorySeparatorChar.ToString() + value;
            }
        }

        public string Comment
        {
            get
            {
                return m_comment;
            }
            set
            {
                m_comment = value;
            }
        }

        /// <summary>
        /// A name ending in the separator string denotes a folder entry.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return m_fileName.EndsWith( Path.DirectorySeparatorString );
            }
        }

        public DateTime LastWriteDateTime
        {
            get
            {
                return m_lastWriteDateTime;
            }
            set
            {
                m_lastWriteDateTime = value;
            }
        }

        /// <summary>
        /// Null means the size is not known in advance, as set by Initialize for descriptor-header
        /// items.
        /// </summary>
        public long? UncompressedSize
        {
            get
            {
                return m_uncompressedSize;
            }
            set
            {
                m_uncompressedSize = value;
            }
        }
        #endregion

        public override string ToString()
        {
            return this.FileName;
        }

        private CompressionMethod m_compressionMethod;
        private CompressionLevel m_compressionLevel;
        private EncryptionMethod m_encryptionMethod;
        private string m_encryptionPassword;
        private string m_fileName;
        private string m_comment;
        private DateTime m_lastWriteDateTime;
        private long? m_uncompressedSize; // file size before compression
    }
}
