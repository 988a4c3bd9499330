/*
 * Wraps an object's begin and end batch update in an IDisposable so that a using block brackets
 * the update. An object that does not implement IBatchUpdateable makes construction and disposal
 * do nothing.
 */
using System;

namespace Xceed.FileSystem
{
    public class AutoBatchUpdate : MarshalByRefObject, IDisposable
    {
        #region Constructors

        /// <summary>
        /// Constructor for non abstract file systems.
        /// </summary>
        public AutoBatchUpdate(object batchUpdateable)
        {
            // The cast with as turns any other object, or null, into a silent no-op.
            m_batchUpdateable = batchUpdateable as IBatchUpdateable;

            if (m_batchUpdateable != null)
                m_batchUpdateable.BeginUpdate();
        }

        /// <summary>
        /// Constructor for abstract file systems.
        /// </summary>
        public AutoBatchUpdate(object batchUpdateable, FileSystemEvents events, object userData)
        {
            // This constructor requires events, so m_events is null only when the first
            // constructor was used.
            if (events == null)
                throw new ArgumentNullException("events");

            m_batchUpdateable = batchUpdateable as IBatchUpdateable;
            m_events = events;
            m_userData = userData;

            if (m_batchUpdateable != null)
                m_batchUpdateable.BeginUpdate(events, userData);
        }
        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Calls the EndUpdate overload that matches the BeginUpdate call made in the constructor.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (m_batchUpdateable != null)
            {
                if (m_events == null)
                    m_batchUpdateable.EndUpdate();
                else
                    m_batchUpdateable.EndUpdate(m_events, m_userData);
            }
        }
        #endregion

        #endregion

        #region Members

        private IBatchUpdateable m_batchUpdateable;
        private FileSystemEvents m_events;
        private object m_userData;
        #endregion
    }
}
