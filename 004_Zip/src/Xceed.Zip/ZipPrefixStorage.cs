/*
 * Wraps a zip handler and storage file as storage whose CreateItem always throws
 * NotSupportedException.
 */
using Xceed.Utils.Storage;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  internal class ZipPrefixStorage : Storage
  {
    public ZipPrefixStorage( ZipHandler handler, AbstractFile storageFile )
      : base( handler, storageFile )
    {
    }

    protected override StorageItem CreateItem()
    {
      throw new System.NotSupportedException();
    }
  }
}
