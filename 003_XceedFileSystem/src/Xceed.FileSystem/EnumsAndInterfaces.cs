/*
 * Flag and result enums, plus interfaces for batched updates and for write-opening with a
 * source-file hint, shared by the file-system items.
 */
using System;

namespace Xceed.FileSystem
{
  [Flags]
  public enum FilterScope
  {
    File = 1,
    Folder = 2,
    Recurse = 4,
    /// <summary>
    /// All combines the three flags, giving 7.
    /// </summary>
    All = File | Folder | Recurse
  }

  public enum FilterResult
  {
    NotApplicable,
    Accept,
    Reject
  }

  [Flags]
  public enum ReparsePointTags
  {
    None = 0,
    ReparseTagNameSurrogate = 0x20000000
  }

  public enum ItemExceptionAction
  {
    Abort,
    Retry,
    Ignore,
    // The sessions answer Abort when an exception must go on to the caller; the items test Throw.
    Throw = Abort
  }

  public interface IBatchUpdateable
  {
    void BeginUpdate();

    void BeginUpdate( FileSystemEvents events, object userData );

    void EndUpdate();

    void EndUpdate( FileSystemEvents events, object userData );
  }

  /// <summary>
  /// Write-opening hooks that also receive a source file, alongside the share mode, file options
  /// and output stream.
  /// </summary>
  public interface IFileOperationSourceHint
  {
    System.IO.Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, AbstractFile sourceFileHint,
      System.IO.FileShare share, System.IO.FileOptions fileOptions, bool openPhysicalStreamOnly, System.IO.Stream outputStream );

    System.IO.Stream DoCreateWrite( FileSystemEventsSession session, AbstractFile sourceFileHint,
      System.IO.FileShare share, System.IO.FileOptions fileOptions, bool openPhysicalStreamOnly, System.IO.Stream outputStream );
  }
}
