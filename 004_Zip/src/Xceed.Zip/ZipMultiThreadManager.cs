/*
 * Exposes a MultiThreadManager through IMultiThreadManager. The constructors create and start the
 * inner manager, the interface members forward to it unchanged, and Dispose releases it.
 */
using Xceed.FileSystem.Threading;
using Xceed.Utils.Threading;

namespace Xceed.Zip
{
    public class ZipMultiThreadManager : IMultiThreadManager, System.IDisposable
    {
        /// <summary>
        /// Zero threads and zero memory per thread are passed through unchanged; MultiThreadManager
        /// decides what they mean.
        /// </summary>
        public ZipMultiThreadManager()
            : this( 0 )
        {
        }

        public ZipMultiThreadManager( int numThreads )
            : this( numThreads, 0 )
        {
        }

        public ZipMultiThreadManager( int numThreads, int memoryPerThread )
        {
            m_multiThreadManager = new MultiThreadManager( numThreads, memoryPerThread );
            // The manager is started here, so it is already running when the constructor returns
            // and items can be queued at once.
            m_multiThreadManager.Start();
        }

        ~ZipMultiThreadManager()
        {
            // Finalizer calls Dispose(false)
            this.Dispose( false );
        }

        public void Dispose()
        {
            this.Dispose( true );
            System.GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Only an explicit Dispose disposes the inner manager. The finalizer passes false and
        /// leaves the inner object untouched.
        /// </summary>
        protected virtual void Dispose( bool explicitDispose )
        {
            // The inner manager finalizes itself.
            if( explicitDispose )
                m_multiThreadManager.Dispose();
        }

        #region Interface IMultiThreadManager Implementation

        public int NumThreads
        {
            get
            {
                return m_multiThreadManager.NumThreads;
            }
        }
        public int MemoryPerThread
        {
            get
            {
                return m_multiThreadManager.MemoryPerThread;
            }
        }

        public void QueueItem( IMultiThreadItem item )
        {
            m_multiThreadManager.QueueItem( item );
        }

        public void ProcessItems( bool wait )
        {
            m_multiThreadManager.ProcessItems( wait );
        }

        #endregion

        private MultiThreadManager m_multiThreadManager;
    }
}
