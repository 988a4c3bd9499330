/*
 * A StorageStream that also keeps the ZipHandler it was created with, for subclasses through
 * ZipHandlerInternal.
 */
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
  internal class ZipStorageStream : StorageStream
  {
    protected ZipHandler ZipHandlerInternal;

    public ZipStorageStream( ZipHandler zipHandler, FileSystemEventsSession session, ISpannedStorage storage, Stream stream, bool writing )
      : base( session, storage, stream, writing )
    {
      this.ZipHandlerInternal = zipHandler;
    }
  }

} // namespace Xceed.Zip
