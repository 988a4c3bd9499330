using System;

namespace Xceed.Utils.Threading
{
  internal static class StreamUtils
  {
    // Writes all of size bytes, as many calls as the stream needs.
    public static UInt32 WriteStream( ISequentialWriteStream stream, byte[] data, int offset, UInt32 size )
    {
      while( size > 0 )
      {
        // A short write repeats for the remainder. A result of zero or less ends with E_FAIL
        // instead of looping.
        int written = stream.Write( data, offset, unchecked( ( int )size ) );

        if( written <= 0 )
          return MyWindows.E_FAIL;

        offset += written;
        size -= ( UInt32 )written;
      }

      return MyWindows.S_OK;
    }
  }
}
