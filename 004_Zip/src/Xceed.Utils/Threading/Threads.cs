/*
 * Thin wrappers that give System.Threading semaphores and lock objects the status-code style of
 * the ported code. Create and release return MyWindows.S_OK, and closing sets the caller's
 * reference to null.
 */
using System;
using System.Threading;

namespace Xceed.Utils.Threading
{
  // The synchronization helpers of the 7-Zip port, over System.Threading.
  internal static class Threads
  {
    public static UInt32 Semaphore_Create( ref Semaphore semaphore, UInt32 initialCount, UInt32 maxCount )
    {
      semaphore = new Semaphore( ( int )initialCount, ( int )maxCount );
      return MyWindows.S_OK;
    }

    public static void Semaphore_Close( ref Semaphore semaphore )
    {
      // Because the caller's variable is cleared, a second close finds null and does nothing.
      if( semaphore != null )
      {
        semaphore.Close();
        semaphore = null;
      }
    }

    public static UInt32 Semaphore_Release1( Semaphore semaphore )
    {
      return Threads.Semaphore_ReleaseN( semaphore, 1 );
    }

    public static UInt32 Semaphore_ReleaseN( Semaphore semaphore, UInt32 count )
    {
      semaphore.Release( ( int )count );
      return MyWindows.S_OK;
    }

    public static void CriticalSection_Init( ref object criticalSection )
    {
      criticalSection = new object();
    }
  }
}
