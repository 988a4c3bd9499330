using System;
using System.IO;

namespace Xceed.Utils.Threading
{
  // The stream interfaces of the 7-Zip multi-threading port: a write or read returns the bytes processed.
  internal interface ISequentialWriteStream
  {
    /// <summary>
    /// Returns the number of bytes taken. StreamUtils.WriteStream treats zero or less as failure.
    /// </summary>
    int Write( byte[] buffer, int offset, int count );
  }

  internal interface ISequentialReadStream
  {
    int Read( byte[] buffer, int offset, int count );
  }

  internal interface ISeekStream
  {
    long Seek( long offset, SeekOrigin seekOrigin );
  }

  internal interface IWriteStream : ISequentialWriteStream, ISeekStream
  {
    void SetSize( long newSize );
  }
}
