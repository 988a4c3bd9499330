/*
 * Wraps the kernel32 file calls so that a failure becomes a .NET exception built from the last
 * Win32 error. FindFirstFile and DeleteFileIfExist let file-not-found and path-not-found through,
 * and TryGetFileAttributesEx reports any failure as false. Each wrapper calls GetLastException
 * straight after the failing native call, before any other call can overwrite the error. Native
 * search and attribute records come back already converted to DateTime and long values.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Xceed.Utils.Win32;

namespace Xceed.FileSystem.Windows
{
  internal static class Win32FileApi
  {
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorNoMoreFiles = 18;

    /// <summary>
    /// Starts with a 260-char buffer. When the result does not fit, the API returns the size it
    /// needs including the terminating null, and the call is repeated with a buffer that large.
    /// Example: a 300-char path returns 301 the first time and 300 the second.
    /// </summary>
    public static string GetFullPathName( string path )
    {
      char[] buffer = new char[ 260 ];
      uint length = Kernel32.GetFullPathName( path, ( uint )buffer.Length, buffer, IntPtr.Zero );

      if( length > buffer.Length )
      {
        buffer = new char[ length ];
        length = Kernel32.GetFullPathName( path, length, buffer, IntPtr.Zero );
      }

      if( length == 0 )
        throw Win32FileApi.GetLastException( path );

      return new string( buffer, 0, ( int )length );
    }

    public static void SetFileAttributes( string path, FileAttributes attributes )
    {
      if( !Kernel32.SetFileAttributes( path, attributes ) )
        throw Win32FileApi.GetLastException( path );
    }

    /// <summary>
    /// A null time marshals as a null pointer, which leaves that time on the file unchanged.
    /// </summary>
    public static void SetFileTime( SafeFileHandle handle, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime )
    {
      if( !Kernel32.SetFileTime( handle, Win32FileApi.ToFileTime( creationTime ), Win32FileApi.ToFileTime( lastAccessTime ), Win32FileApi.ToFileTime( lastWriteTime ) ) )
        throw Win32FileApi.GetLastException( null );
    }

    /// <summary>
    /// A missing file or path is not an error here: the invalid handle comes back with data null,
    /// so callers must test data before enumerating.
    /// </summary>
    public static SafeFindHandle FindFirstFile( string path, out Win32FindData? data )
    {
      Kernel32.FindData findData;
      SafeFindHandle handle = Kernel32.FindFirstFile( path, out findData );
      data = null;

      if( !handle.IsInvalid )
        data = findData.ToWin32FindData();
      else if( !Win32FileApi.IsNotFound( Marshal.GetLastPInvokeError() ) )
        throw Win32FileApi.GetLastException( path );

      return handle;
    }

    /// <summary>
    /// Returns null once the search has no more entries; any other failure throws.
    /// </summary>
    public static Win32FindData? FindNextFile( SafeFindHandle handle )
    {
      Kernel32.FindData findData;
      if( Kernel32.FindNextFile( handle, out findData ) )
        return findData.ToWin32FindData();

      if( Marshal.GetLastPInvokeError() != ErrorNoMoreFiles )
        throw Win32FileApi.GetLastException( null );

      return null;
    }

    /// <summary>
    /// Never throws: on any failure it returns false along with a default record.
    /// </summary>
    public static bool TryGetFileAttributesEx( string path, out Win32FileAttributeData data )
    {
      Kernel32.FileAttributeData attributeData;
      bool found = Kernel32.GetFileAttributesEx( path, GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, out attributeData );

      data = found ? new Win32FileAttributeData( attributeData.ToWin32FindData() ) : new Win32FileAttributeData();
      return found;
    }

    public static void MoveFileWithProgress( string source, string destination, MoveFileFlags flags, CopyProgressRoutine progressRoutine, object data )
    {
      if( !Kernel32.MoveFileWithProgress( source, destination, progressRoutine, IntPtr.Zero, flags ) )
        throw Win32FileApi.GetLastException( source );
    }

    /// <summary>
    /// Succeeds quietly when the file or its folder is missing; other failures still throw.
    /// </summary>
    public static void DeleteFileIfExist( string path )
    {
      if( !Kernel32.DeleteFile( path ) && !Win32FileApi.IsNotFound( Marshal.GetLastPInvokeError() ) )
        throw Win32FileApi.GetLastException( path );
    }

    public static void CreateDirectory( string path )
    {
      if( !Kernel32.CreateDirectory( path, IntPtr.Zero ) )
        throw Win32FileApi.GetLastException( path );
    }

    public static void RemoveDirectory( string path )
    {
      if( !Kernel32.RemoveDirectory( path ) )
        throw Win32FileApi.GetLastException( path );
    }

    public static SafeFileHandle CreateFile( string path, FileAccess access, FileShare share, FileMode mode )
    {
      return Win32FileApi.CreateFile( path, ( ExtendedFileAccess )access, share, mode, ExtendedFileAttributes.Normal );
    }

    public static SafeFileHandle CreateFile( string path, ExtendedFileAccess access, FileShare share, FileMode mode, ExtendedFileAttributes attributes )
    {
      // Win32 has no append mode: opening for appending data only makes every write go to the end.
      if( mode == FileMode.Append )
      {
        // FileMode values 1 to 5 equal the Win32 creation dispositions and pass through unchanged.
        // Append has no counterpart, so it becomes OpenOrCreate, which opens or creates the file
        // without truncating it.
        mode = FileMode.OpenOrCreate;
        access = ( access & ~ExtendedFileAccess.WriteData ) | ExtendedFileAccess.AppendData;
      }

      SafeFileHandle handle = Kernel32.CreateFile( path, access, share, IntPtr.Zero, mode, attributes, IntPtr.Zero );
      if( handle.IsInvalid )
        throw Win32FileApi.GetLastException( path );

      return handle;
    }

    /// <summary>
    /// A one-element array marshals as a pointer to a single 64-bit UTC FILETIME.
    /// </summary>
    private static long[] ToFileTime( DateTime? time )
    {
      return time.HasValue ? new long[] { time.Value.ToFileTimeUtc() } : null;
    }

    private static bool IsNotFound( int error )
    {
      return ( error == ErrorFileNotFound ) || ( error == ErrorPathNotFound );
    }

    /// <summary>
    /// Reads the error left by the last P/Invoke, so no native call may come in between. File and
    /// path not found map to their own exception types and 5 to UnauthorizedAccessException. Any
    /// other code becomes an IOException that carries the code as its HResult.
    /// </summary>
    private static Exception GetLastException( string path )
    {
      int error = Marshal.GetLastPInvokeError();
      string message = "Win32 error " + error + ( ( path == null ) ? "." : " on '" + path + "'." );

      switch( error )
      {
        case ErrorFileNotFound:
          return new FileNotFoundException( message, path );
        case ErrorPathNotFound:
          return new DirectoryNotFoundException( message );
        case 5:
          return new UnauthorizedAccessException( message );
        default:
          return new IOException( message, error );
      }
    }
  }
}
