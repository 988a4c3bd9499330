/*
 * A block list for one dispatched item, where Defined marks its data as complete.
 */
using Xceed.FileSystem.Threading;
namespace Xceed.Utils.Threading
{
	internal class CMemBlocks2 : CMemLockBlocks
  {
		public bool Defined;
    public IMultiThreadItem Item;
  }
}
