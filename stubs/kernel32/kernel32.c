/*
 * kernel32 stand-in: NOT Windows code. A small POSIX replacement for the few kernel32.dll entry
 * points that Xceed.FileSystem.Windows declares (DllImport "kernel32.dll"), so that its Win32
 * wrappers run on Linux. The build compiles it with gcc into kernel32.dll.so beside the
 * assemblies, where the .NET runtime's ordinary probing finds it for "kernel32.dll".
 *
 * Paths come in as UTF-16 and are mapped onto POSIX paths:
 *   - a "\\?\UNC\" prefix becomes "//" and a "\\?\" prefix is dropped (alone, it is the root);
 *   - '\' and '/' are both separators ('/' is kept, as System.IO.Path uses it here);
 *   - a drive "X:" is dropped, so every drive is the POSIX root: C:\tmp\a -> /tmp/a,
 *     \\server\share\a -> //server/share/a (i.e. /server/share/a).
 * GetFullPathNameW answers with the POSIX form ("/tmp/a"), so the managed side keeps working
 * with the platform's separator and temp folders.
 * File handles are POSIX file descriptors (FileStream uses them as such); find handles are
 * heap blocks. Failures put a Win32 error code in errno, which SetLastError=true reads.
 * Not emulated: share modes, hidden/system/archive attributes (ReadOnly maps to the write bits),
 * creation times (the status-change time is reported and setting it is ignored), copying a
 * move across devices (ERROR_NOT_SAME_DEVICE), progress callbacks.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef struct { DWORD low, high; } FILETIME;

typedef struct
{
  DWORD attributes;
  FILETIME creation, access, write;
  DWORD sizeHigh, sizeLow;
} FILE_ATTRIBUTE_DATA;

typedef struct
{
  DWORD attributes;
  FILETIME creation, access, write;
  DWORD sizeHigh, sizeLow;
  DWORD reserved0, reserved1;
  WCHAR fileName[ 260 ];
  WCHAR alternateFileName[ 14 ];
} FIND_DATA;

typedef struct
{
  DIR *dir;
  char *folder;
  char *pattern;
} FIND_HANDLE;

#define INVALID_HANDLE ( ( intptr_t )-1 )
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SAME_DEVICE 17
#define ERROR_NO_MORE_FILES 18
#define ERROR_SHARING_VIOLATION 32
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_GEN_FAILURE 31

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_READ_DATA 0x1
#define FILE_WRITE_DATA 0x2
#define FILE_APPEND_DATA 0x4
#define MOVEFILE_REPLACE_EXISTING 0x1

/* Seconds between 1601-01-01 and 1970-01-01. */
#define EPOCH_DIFF 11644473600LL

static int Fail( int win32Error )
{
  errno = win32Error;
  return 0;
}

static int Win32Error( int posixError )
{
  switch( posixError )
  {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case ENOSPC: return ERROR_DISK_FULL;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    default: return ERROR_GEN_FAILURE;
  }
}

static int FailErrno( void )
{
  return Fail( Win32Error( errno ) );
}

/* UTF-16 to a malloc'ed UTF-8 string. */
static char *ToUtf8( const WCHAR *text )
{
  size_t length = 0;
  while( text[ length ] )
    length++;

  char *result = malloc( length * 3 + 1 );
  char *out = result;

  for( size_t i = 0; i < length; i++ )
  {
    uint32_t c = text[ i ];
    if( c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[ i + 1 ] >= 0xDC00 && text[ i + 1 ] < 0xE000 )
      c = 0x10000 + ( ( c - 0xD800 ) << 10 ) + ( text[ ++i ] - 0xDC00 );

    if( c < 0x80 )
      *out++ = ( char )c;
    else if( c < 0x800 )
    {
      *out++ = ( char )( 0xC0 | ( c >> 6 ) );
      *out++ = ( char )( 0x80 | ( c & 0x3F ) );
    }
    else if( c < 0x10000 )
    {
      *out++ = ( char )( 0xE0 | ( c >> 12 ) );
      *out++ = ( char )( 0x80 | ( ( c >> 6 ) & 0x3F ) );
      *out++ = ( char )( 0x80 | ( c & 0x3F ) );
    }
    else
    {
      *out++ = ( char )( 0xF0 | ( c >> 18 ) );
      *out++ = ( char )( 0x80 | ( ( c >> 12 ) & 0x3F ) );
      *out++ = ( char )( 0x80 | ( ( c >> 6 ) & 0x3F ) );
      *out++ = ( char )( 0x80 | ( c & 0x3F ) );
    }
  }

  *out = 0;
  return result;
}

/* UTF-8 to UTF-16 into a buffer of 'size' chars; returns the UTF-16 length (written only if it fits). */
static size_t ToUtf16( const char *text, WCHAR *buffer, size_t size )
{
  size_t length = 0;
  const unsigned char *in = ( const unsigned char * )text;

  while( *in )
  {
    uint32_t c = *in++;
    if( c >= 0xF0 )
    {
      c = ( ( c & 0x07 ) << 18 ) | ( ( in[ 0 ] & 0x3F ) << 12 ) | ( ( in[ 1 ] & 0x3F ) << 6 ) | ( in[ 2 ] & 0x3F );
      in += 3;
    }
    else if( c >= 0xE0 )
    {
      c = ( ( c & 0x0F ) << 12 ) | ( ( in[ 0 ] & 0x3F ) << 6 ) | ( in[ 1 ] & 0x3F );
      in += 2;
    }
    else if( c >= 0xC0 )
      c = ( ( c & 0x1F ) << 6 ) | ( *in++ & 0x3F );

    if( c >= 0x10000 )
    {
      if( length + 1 < size )
      {
        buffer[ length ] = ( WCHAR )( 0xD800 + ( ( c - 0x10000 ) >> 10 ) );
        buffer[ length + 1 ] = ( WCHAR )( 0xDC00 + ( ( c - 0x10000 ) & 0x3FF ) );
      }
      length += 2;
    }
    else
    {
      if( length < size )
        buffer[ length ] = ( WCHAR )c;
      length++;
    }
  }

  if( length < size )
    buffer[ length ] = 0;

  return length;
}

/* The POSIX path of a Windows path (malloc'ed), as described at the top. */
static char *ToPosix( const WCHAR *path )
{
  char *text = ToUtf8( path );
  char *start = text;

  if( strncmp( start, "\\\\?\\UNC\\", 8 ) == 0 )
  {
    start += 6;
    start[ 0 ] = start[ 1 ] = '\\';
  }
  else if( strncmp( start, "\\\\?\\", 4 ) == 0 )
    start += ( start[ 4 ] == 0 ) ? 3 : 4;

  if( ( ( start[ 0 ] | 0x20 ) >= 'a' && ( start[ 0 ] | 0x20 ) <= 'z' ) && start[ 1 ] == ':' )
  {
    start += 2;
    if( *start != '\\' && *start != '/' )
      *--start = '/';
  }

  char *result = strdup( start );
  free( text );

  for( char *c = result; *c; c++ )
  {
    if( *c == '\\' )
      *c = '/';
  }

  return result;
}

static void ToFileTime( struct timespec time, FILETIME *fileTime )
{
  uint64_t value = ( uint64_t )( time.tv_sec + EPOCH_DIFF ) * 10000000u + time.tv_nsec / 100;
  fileTime->low = ( DWORD )value;
  fileTime->high = ( DWORD )( value >> 32 );
}

static DWORD ToAttributes( const struct stat *info )
{
  DWORD attributes = S_ISDIR( info->st_mode ) ? FILE_ATTRIBUTE_DIRECTORY : 0;
  if( ( info->st_mode & S_IWUSR ) == 0 )
    attributes |= FILE_ATTRIBUTE_READONLY;

  return attributes ? attributes : FILE_ATTRIBUTE_NORMAL;
}

static void ToAttributeData( const struct stat *info, FILE_ATTRIBUTE_DATA *data )
{
  data->attributes = ToAttributes( info );
  ToFileTime( info->st_ctim, &data->creation );
  ToFileTime( info->st_atim, &data->access );
  ToFileTime( info->st_mtim, &data->write );
  data->sizeHigh = S_ISDIR( info->st_mode ) ? 0 : ( DWORD )( ( uint64_t )info->st_size >> 32 );
  data->sizeLow = S_ISDIR( info->st_mode ) ? 0 : ( DWORD )info->st_size;
}

/* Frees the path a POSIX call was given and answers as Win32 does: 1, or 0 with the Win32 error in errno. */
static int Done( int result, char *path )
{
  int error = errno;
  free( path );
  return ( result == 0 ) ? 1 : Fail( Win32Error( error ) );
}

/* stat() of a Windows path; on failure errno holds the Win32 error. */
static int StatPath( const WCHAR *fileName, struct stat *info )
{
  char *path = ToPosix( fileName );
  return Done( stat( path, info ), path );
}

DWORD GetFileAttributesW( const WCHAR *fileName )
{
  struct stat info;
  return StatPath( fileName, &info ) ? ToAttributes( &info ) : 0xFFFFFFFFu;
}

int GetFileAttributesExW( const WCHAR *fileName, int infoLevel, FILE_ATTRIBUTE_DATA *data )
{
  struct stat info;
  if( !StatPath( fileName, &info ) )
    return 0;

  ToAttributeData( &info, data );
  return 1;
}

int SetFileAttributesW( const WCHAR *fileName, DWORD attributes )
{
  char *path = ToPosix( fileName );
  struct stat info;
  int result = stat( path, &info );

  if( result == 0 )
  {
    mode_t mode = info.st_mode & 07777;
    mode = ( attributes & FILE_ATTRIBUTE_READONLY ) ? ( mode & ~( mode_t )0222 ) : ( mode | S_IWUSR );
    result = chmod( path, mode );
  }

  return Done( result, path );
}

DWORD GetFullPathNameW( const WCHAR *fileName, DWORD bufferLength, WCHAR *buffer, WCHAR **filePart )
{
  char *path = ToPosix( fileName );
  if( *path == 0 )
  {
    free( path );
    return ( DWORD )Fail( ERROR_INVALID_PARAMETER );
  }

  char *cwd = ( path[ 0 ] == '/' ) ? strdup( "" ) : getcwd( NULL, 0 );
  size_t size = strlen( cwd ) + strlen( path ) + 3;
  char *joined = malloc( size );
  char *full = malloc( size );
  strcpy( joined, cwd );
  strcat( joined, "/" );
  strcat( joined, path );

  /* Drop empty and "." parts, resolve "..", keep a trailing separator. */
  size_t length = 0;
  for( char *part = strtok( joined, "/" ); part; part = strtok( NULL, "/" ) )
  {
    if( strcmp( part, "." ) == 0 )
      continue;

    if( strcmp( part, ".." ) == 0 )
    {
      while( length > 0 && full[ --length ] != '/' )
        ;
      continue;
    }

    full[ length++ ] = '/';
    strcpy( full + length, part );
    length += strlen( part );
  }

  size_t pathLength = strlen( path );
  if( length == 0 || path[ pathLength - 1 ] == '/' )
    full[ length++ ] = '/';
  full[ length ] = 0;

  size_t needed = ToUtf16( full, buffer, bufferLength );
  if( filePart )
    *filePart = NULL;

  free( path );
  free( cwd );
  free( joined );
  free( full );
  return ( DWORD )( needed < bufferLength ? needed : needed + 1 );
}

intptr_t CreateFileW( const WCHAR *fileName, DWORD access, DWORD shareMode, void *security, DWORD disposition, DWORD flags, void *templateFile )
{
  static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
  int canRead = ( access & ( GENERIC_READ | FILE_READ_DATA ) ) != 0;
  int write = ( access & ( GENERIC_WRITE | FILE_WRITE_DATA ) ) != 0;
  int append = !write && ( access & FILE_APPEND_DATA ) != 0;

  if( disposition < 1 || disposition > 5 )
  {
    Fail( ERROR_INVALID_PARAMETER );
    return INVALID_HANDLE;
  }

  int openFlags = O_CLOEXEC | creation[ disposition ];
  if( write || append )
    openFlags |= canRead ? O_RDWR : O_WRONLY;
  if( append )
    openFlags |= O_APPEND;

  char *path = ToPosix( fileName );
  int fd = open( path, openFlags, 0666 );
  int error = errno;
  free( path );

  if( fd < 0 )
  {
    Fail( ( error == EEXIST ) ? ERROR_FILE_EXISTS : Win32Error( error ) );
    return INVALID_HANDLE;
  }

  if( append )
    lseek( fd, 0, SEEK_END );

  return fd;
}

int SetFileTime( intptr_t file, const FILETIME *creation, const FILETIME *access, const FILETIME *write )
{
  struct timespec times[ 2 ];
  const FILETIME *sources[ 2 ] = { access, write };

  for( int i = 0; i < 2; i++ )
  {
    if( sources[ i ] == NULL )
    {
      times[ i ].tv_sec = 0;
      times[ i ].tv_nsec = UTIME_OMIT;
    }
    else
    {
      int64_t value = ( int64_t )( ( ( uint64_t )sources[ i ]->high << 32 ) | sources[ i ]->low );
      times[ i ].tv_sec = value / 10000000 - EPOCH_DIFF;
      times[ i ].tv_nsec = ( value % 10000000 ) * 100;
    }
  }

  return ( futimens( ( int )file, times ) == 0 ) ? 1 : FailErrno();
}

/* Windows wildcards: '*' any run, '?' any one char. */
static int Matches( const char *pattern, const char *name )
{
  if( *pattern == 0 )
    return *name == 0;

  if( *pattern == '*' )
    return Matches( pattern + 1, name ) || ( *name && Matches( pattern, name + 1 ) );

  return *name && ( *pattern == '?' || *pattern == *name ) && Matches( pattern + 1, name + 1 );
}

static int FindNext( FIND_HANDLE *find, FIND_DATA *data )
{
  struct dirent *entry;

  while( ( entry = readdir( find->dir ) ) != NULL )
  {
    if( !Matches( find->pattern, entry->d_name ) )
      continue;

    struct stat info;
    if( fstatat( dirfd( find->dir ), entry->d_name, &info, 0 ) != 0 )
      continue;

    memset( data, 0, sizeof( *data ) );
    ToAttributeData( &info, ( FILE_ATTRIBUTE_DATA * )data );
    ToUtf16( entry->d_name, data->fileName, 260 );
    return 1;
  }

  return Fail( ERROR_NO_MORE_FILES );
}

intptr_t FindFirstFileW( const WCHAR *fileName, FIND_DATA *data )
{
  char *path = ToPosix( fileName );
  char *slash = strrchr( path, '/' );
  FIND_HANDLE *find = calloc( 1, sizeof( FIND_HANDLE ) );

  find->pattern = strdup( slash ? slash + 1 : path );
  if( slash )
    slash[ slash == path ? 1 : 0 ] = 0;
  find->folder = slash ? path : strdup( "." );
  if( !slash )
    free( path );

  find->dir = opendir( find->folder );
  int error = ( find->dir == NULL ) ? ( ( errno == ENOENT ) ? ERROR_PATH_NOT_FOUND : Win32Error( errno ) )
                                    : ( FindNext( find, data ) ? 0 : ERROR_FILE_NOT_FOUND );

  if( error == 0 )
    return ( intptr_t )find;

  if( find->dir )
    closedir( find->dir );
  free( find->folder );
  free( find->pattern );
  free( find );
  Fail( error );
  return INVALID_HANDLE;
}

int FindNextFileW( intptr_t findFile, FIND_DATA *data )
{
  return FindNext( ( FIND_HANDLE * )findFile, data );
}

int FindClose( intptr_t findFile )
{
  FIND_HANDLE *find = ( FIND_HANDLE * )findFile;
  closedir( find->dir );
  free( find->folder );
  free( find->pattern );
  free( find );
  return 1;
}

int MoveFileWithProgressW( const WCHAR *existingFileName, const WCHAR *newFileName, void *progressRoutine, void *data, DWORD flags )
{
  char *source = ToPosix( existingFileName );
  char *target = ToPosix( newFileName );
  struct stat info;
  int result;

  if( ( flags & MOVEFILE_REPLACE_EXISTING ) == 0 && lstat( target, &info ) == 0 )
  {
    result = -1;
    errno = EEXIST;
  }
  else
    result = rename( source, target );

  int error = errno;
  free( source );
  free( target );
  return ( result == 0 ) ? 1 : Fail( Win32Error( error ) );
}

int DeleteFileW( const WCHAR *fileName )
{
  char *path = ToPosix( fileName );
  return Done( unlink( path ), path );
}

int CreateDirectoryW( const WCHAR *pathName, void *security )
{
  char *path = ToPosix( pathName );
  int result = mkdir( path, 0777 );
  int error = errno;
  free( path );
  return ( result == 0 ) ? 1 : Fail( ( error == ENOENT ) ? ERROR_PATH_NOT_FOUND : Win32Error( error ) );
}

int RemoveDirectoryW( const WCHAR *pathName )
{
  char *path = ToPosix( pathName );
  return Done( rmdir( path ), path );
}
