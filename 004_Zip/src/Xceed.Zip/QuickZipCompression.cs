using System;
using Xceed.FileSystem;
using Xceed.FileSystem.Quick;

namespace Xceed.Zip
{
  // The quick action QuickZip runs: it lists the zipped files as QuickZipItems.
  internal class QuickZipCompression : AbstractQuickAction
  {
    protected override AbstractQuickActionItem OnGetFolderContentItemFound( FileSystemItem fileSystemItem )
    {
      return new QuickZipItem( ( ZippedFile )fileSystemItem );
    }
  }
}
