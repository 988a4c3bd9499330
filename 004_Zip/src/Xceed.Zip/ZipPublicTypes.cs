using System;
using System.Security.Cryptography;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  public enum EncryptionMethod
  {
    Compatible = 0,
    WinZipAes = 1
  }

  public enum SplitNameFormat
  {
    None = 0,
    PkZip = 1,
    WinZip = 2,
    XceedZipActiveX = 3
  }

  // Default: names and comments in the OEM code page; Unicode: in UTF-8, with the language encoding flag.
  public enum TextEncoding
  {
    Default = 0,
    Unicode = 1
  }

  // NonASCIIOnly is the default: names and comments made only of ASCII characters get no Unicode field.
  public enum UnicodeUsagePolicy
  {
    NonASCIIOnly = 0,
    Always = 1
  }

  // Transient is the default: a folder the zip file does not name (the root, a parent implied
  // by an item's path) is not written; one that is created or read is marked Persistent.
  public enum FolderPersistence
  {
    Transient = 0,
    Persistent = 1
  }

  [Flags]
  public enum ExtraHeaders
  {
    None = 0x00,
    Unicode = 0x01,
    FileTimes = 0x02,
    ExtendedTimeStamp = 0x04,
    UTF8Filename = 0x08,
    UTF8Comment = 0x10
  }

  // Same members, in the same order, as Xceed.Utils.Storage.DiskRequiredReason: the code casts between them.
  public enum DiskRequiredReason
  {
    Reading = 0,
    Updating = 1,
    Deleting = 2,
    Renaming = 3,
    MovingExistingItems = 4,
    SplitSizeReached = 5,
    DiskFull = 6
  }

  public enum DiskRequiredAction
  {
    Fail = 0,
    Continue = 1,
    Cancel = 2
  }

  public delegate void ReadingZipItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );

  public delegate void BuildingZipItemProgressionEventHandler( object sender, ItemProgressionEventArgs e );

  public delegate void BuildingZipByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );

  public delegate void CopyingZipByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );

  public delegate void GatheringZipContentByteProgressionEventHandler( object sender, ByteProgressionEventArgs e );

  public delegate void DiskRequiredEventHandler( object sender, DiskRequiredEventArgs e );

  // Creates the AES algorithm the WinZip AES encryption uses.
  public interface IAesAlgorithmManager
  {
    SymmetricAlgorithm CreateAesAlgorithm();
  }

  public class ZipException : FileSystemException
  {
    public ZipException( string message )
      : base( message )
    {
    }

    public ZipException( string message, AbstractFile zipFile )
      : base( message )
    {
      m_zipFile = zipFile;
    }

    public ZipException( string message, AbstractFile zipFile, Exception inner )
      : base( message, null, inner )
    {
      m_zipFile = zipFile;
    }

    public AbstractFile ZipFile
    {
      get
      {
        return m_zipFile;
      }
      set
      {
        m_zipFile = value;
      }
    }

    private AbstractFile m_zipFile;
  }

  public class ZipIOException : ZipException
  {
    private const string m_defaultMessage = "An I/O error occurred while accessing the zip file.";

    public ZipIOException( string message )
      : base( message )
    {
    }

    public ZipIOException( AbstractFile zipFile, Exception inner )
      : base( m_defaultMessage, zipFile, inner )
    {
    }

    public ZipIOException( string message, AbstractFile zipFile, Exception inner )
      : base( message, zipFile, inner )
    {
    }
  }

  // The messages the code names from its resources.
  internal static class Strings
  {
    public const string emptyFolderName = "The folder name cannot be empty.";
    public const string invalidCharsInFolderName = "The folder name contains invalid characters.";
    public const string unknownExtraHeaderFlag = "Only the Unicode, FileTimes and ExtendedTimeStamp extra headers can be set on an item.";
    public const string internalCreatingItemInNonExistentFolder = "Cannot create an item in a folder that does not exist.";
  }
}
