/*
 * Bundles two file system items, a current one and a target one, as public fields.
 */
namespace Xceed.FileSystem
{
  public class ItemPair
  {
    public FileSystemItem current;
    public FileSystemItem target;

    public ItemPair( FileSystemItem currentItem, FileSystemItem targetItem )
    {
      current = currentItem;
      target = targetItem;
    }
  }
}
