/*
 * Declares the kernel32 imports that Win32FileApi calls and the native records they fill.
 * FileAttributeData mirrors WIN32_FILE_ATTRIBUTE_DATA, and FindData embeds it as its first member,
 * so one ToWin32FindData converts both records. The conversion turns FILETIMEs into UTC DateTimes
 * and the split size into a long. SafeFindHandle owns a search handle and closes it through
 * FindClose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Xceed.Utils.Win32
{
  // The callback reason of a CopyProgressRoutine; no caller reads its values.
  internal enum CopyProgressCallbackReason : uint
  {
  }

  /// <summary>
  /// Passed as CreateFile's flags-and-attributes argument. BackupSemantics is what lets CreateFile
  /// open a directory, and Overlapped makes the handle asynchronous.
  /// </summary>
  [Flags]
  internal enum ExtendedFileAttributes : uint
  {
    Normal = 0x00000080,
    OpenNoRecall = 0x00100000,
    BackupSemantics = 0x02000000,
    Overlapped = 0x40000000
  }

  /// <summary>
  /// Stays at default values when the attribute lookup fails, so FileSize is 0 and each time is
  /// DateTime.MinValue.
  /// </summary>
  internal struct Win32FileAttributeData
  {
    public Win32FileAttributeData( Win32FindData data )
    {
      this.FileAttributes = data.FileAttributes;
      this.CreationTime = data.CreationTime;
      this.LastAccessTime = data.LastAccessTime;
      this.LastWriteTime = data.LastWriteTime;
      this.FileSize = data.FileSize;
    }

    public FileAttributes FileAttributes;
    public DateTime CreationTime;
    public DateTime LastAccessTime;
    public DateTime LastWriteTime;
    public long FileSize;
  }

  /// <summary>
  /// The marshaller creates it through the private constructor. Zero and -1 count as invalid, so
  /// FindClose runs only for a handle that a search actually opened.
  /// </summary>
  internal sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    private SafeFindHandle()
      : base( true )
    {
    }

    protected override bool ReleaseHandle()
    {
      return Kernel32.FindClose( this.handle );
    }
  }

  internal static class Kernel32
  {
    // WIN32_FILE_ATTRIBUTE_DATA; FILETIMEs are read as 64-bit values.
    [StructLayout( LayoutKind.Sequential, Pack = 4 )]
    internal struct FileAttributeData
    {
      /// <summary>
      /// Pack = 4 matches the native layout, where each FILETIME is two 32-bit halves. The fields
      /// sit at offsets 0, 4, 12, 20, 28 and 32, 36 bytes in all, whereas default alignment would
      /// pad each long to 8.
      /// </summary>
      public FileAttributes FileAttributes;
      public long CreationTime;
      public long LastAccessTime;
      public long LastWriteTime;
      public uint FileSizeHigh;
      public uint FileSizeLow;

      public Win32FindData ToWin32FindData()
      {
        Win32FindData data = new Win32FindData();
        data.FileAttributes = this.FileAttributes;
        // FILETIME counts 100-ns ticks in UTC, so each time is read back as UTC.
        data.CreationTime = DateTime.FromFileTimeUtc( this.CreationTime );
        data.LastAccessTime = DateTime.FromFileTimeUtc( this.LastAccessTime );
        data.LastWriteTime = DateTime.FromFileTimeUtc( this.LastWriteTime );
        // Example: high 1 and low 16 give 4,294,967,312 bytes.
        data.FileSize = ( ( long )this.FileSizeHigh << 32 ) | this.FileSizeLow;
        return data;
      }
    }

    // WIN32_FIND_DATAW: it starts as WIN32_FILE_ATTRIBUTE_DATA does.
    [StructLayout( LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode )]
    internal struct FindData
    {
      /// <summary>
      /// This embedded record covers the first 36 bytes, so the shared conversion fills the common
      /// fields.
      /// </summary>
      public FileAttributeData Data;
      public uint Reserved0;
      public uint Reserved1;
      /// <summary>
      /// These are fixed inline char arrays. With CharSet.Unicode the 260 and 14 count UTF-16
      /// chars, and each string ends at its first null.
      /// </summary>
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 260 )]
      public string FileName;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 14 )]
      public string AlternateFileName;

      public Win32FindData ToWin32FindData()
      {
        Win32FindData data = this.Data.ToWin32FindData();
        // For a reparse point the first reserved field holds its reparse tag.
        data.ReparsePointTags = this.Reserved0;
        data.FileName = this.FileName;
        data.Alternate = this.AlternateFileName;
        return data;
      }
    }

    /// <summary>
    /// SetLastError on every import keeps the Win32 error for Marshal.GetLastPInvokeError in
    /// Win32FileApi.
    /// </summary>
    [DllImport( "kernel32.dll", EntryPoint = "GetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern FileAttributes GetFileAttributes( string fileName );

    [DllImport( "kernel32.dll", EntryPoint = "GetFileAttributesExW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool GetFileAttributesEx( string fileName, GET_FILEEX_INFO_LEVELS infoLevel, out FileAttributeData data );

    [DllImport( "kernel32.dll", EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool SetFileAttributes( string fileName, FileAttributes attributes );

    /// <summary>
    /// [Out] copies the characters the API writes back into the managed array.
    /// </summary>
    [DllImport( "kernel32.dll", EntryPoint = "GetFullPathNameW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern uint GetFullPathName( string fileName, uint bufferLength, [Out] char[] buffer, IntPtr filePart );

    [DllImport( "kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern SafeFileHandle CreateFile( string fileName, ExtendedFileAccess access, FileShare share, IntPtr security, FileMode creationDisposition, ExtendedFileAttributes flags, IntPtr templateFile );

    /// <summary>
    /// Takes no strings, so it needs no CharSet. Each long[] marshals as a pointer to its first
    /// element, or as null.
    /// </summary>
    [DllImport( "kernel32.dll", SetLastError = true )]
    internal static extern bool SetFileTime( SafeFileHandle file, long[] creationTime, long[] lastAccessTime, long[] lastWriteTime );

    [DllImport( "kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern SafeFindHandle FindFirstFile( string fileName, out FindData data );

    [DllImport( "kernel32.dll", EntryPoint = "FindNextFileW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool FindNextFile( SafeFindHandle findFile, out FindData data );

    /// <summary>
    /// Takes a raw IntPtr because SafeFindHandle.ReleaseHandle passes its own handle field.
    /// </summary>
    [DllImport( "kernel32.dll", SetLastError = true )]
    internal static extern bool FindClose( IntPtr findFile );

    [DllImport( "kernel32.dll", EntryPoint = "MoveFileWithProgressW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool MoveFileWithProgress( string existingFileName, string newFileName, CopyProgressRoutine progressRoutine, IntPtr data, MoveFileFlags flags );

    [DllImport( "kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool DeleteFile( string fileName );

    [DllImport( "kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool CreateDirectory( string pathName, IntPtr security );

    [DllImport( "kernel32.dll", EntryPoint = "RemoveDirectoryW", CharSet = CharSet.Unicode, SetLastError = true )]
    internal static extern bool RemoveDirectory( string pathName );
  }
}
