/*
 * Extends the file-system event set with six zip-specific events and the means to raise them.
 * CreateSession hands back a ZipEventsSession bound to this object, the sender and the user data.
 * Zip code can check a Wants property to learn whether any handler is attached before it builds
 * event arguments, then call the matching On method to raise the event. Each On method runs the
 * inherited ValidateParams on the sender and arguments before invoking handlers, and does nothing
 * more when no handler is attached. Derived classes can override the Wants properties and On
 * methods to change which events are reported and how.
 */
namespace Xceed.Zip {
    using System;
    using System.ComponentModel;

    using Xceed.Compression;
    using Xceed.FileSystem;

    #region ZipEvents public class

    public class
    ZipEvents :
        FileSystemEvents
    {
        #region Public events

        /// <summary>
        /// Each event field stays null until a handler subscribes, and that null check is what the
        /// Wants properties and On methods test.
        /// </summary>
        public event ReadingZipItemProgressionEventHandler ReadingZipItemProgression;
        public event BuildingZipItemProgressionEventHandler BuildingZipItemProgression;
        public event BuildingZipByteProgressionEventHandler BuildingZipByteProgression;
        [Obsolete( "This event is no longer raised as the zip file is now created directly in its final destination. You can use the GatheringZipContentByteProgression event to retrieve progress information during the step preceding the creation of the zip file." )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        public event CopyingZipByteProgressionEventHandler CopyingZipByteProgression;
        public event GatheringZipContentByteProgressionEventHandler GatheringZipContentByteProgression;
        public event DiskRequiredEventHandler DiskRequired;

        #endregion

        #region Public methods

        /// <summary>
        /// Overrides the base factory so that sessions started from this object are
        /// ZipEventsSession instances that carry this object along with the sender and userData.
        /// </summary>
        public override FileSystemEventsSession CreateSession( object sender, object userData )
        {
            return new ZipEventsSession( this, sender, userData );
        }

        #endregion

        #region Internal or protected methods and properties to use in Derived classes

        /// <summary>
        /// True only while at least one handler is subscribed; an override that returns true with
        /// no handler attached still leaves the matching On method doing nothing beyond validation.
        /// </summary>
        protected internal virtual bool WantsReadingZipItemProgression
        {
            get
            {
                return ( this.ReadingZipItemProgression != null );
            }
        }

        protected internal virtual bool WantsBuildingZipItemProgression
        {
            get
            {
                return ( this.BuildingZipItemProgression != null );
            }
        }

        protected internal virtual bool WantsBuildingZipByteProgression
        {
            get
            {
                return ( this.BuildingZipByteProgression != null );
            }
        }

        /// <summary>
        /// Still reports subscriptions to the copying event, so derived classes that override it
        /// can keep their own logic for that event.
        /// </summary>
        protected internal virtual bool WantsCopyingZipByteProgression
        {
            get
            {
                return ( this.CopyingZipByteProgression != null );
            }
        }

        protected internal virtual bool WantsGatheringZipContentByteProgression
        {
            get
            {
                return ( this.GatheringZipContentByteProgression != null );
            }
        }

        protected internal virtual bool WantsDiskRequired
        {
            get
            {
                return ( this.DiskRequired != null );
            }
        }

        protected internal virtual void OnReadingZipItemProgression( object sender, ItemProgressionEventArgs e )
        {
            // ValidateParams runs before the handler check, so it is called even when nobody is
            // subscribed.
            this.ValidateParams( sender, e );

            if( this.ReadingZipItemProgression != null )
                this.ReadingZipItemProgression( sender, e );
        }

        protected internal virtual void OnBuildingZipItemProgression( object sender, ItemProgressionEventArgs e )
        {
            this.ValidateParams( sender, e );

            if( this.BuildingZipItemProgression != null )
                this.BuildingZipItemProgression( sender, e );
        }

        protected internal virtual void OnBuildingZipByteProgression( object sender, ByteProgressionEventArgs e )
        {
            this.ValidateParams( sender, e );

            if( this.BuildingZipByteProgression != null )
                this.BuildingZipByteProgression( sender, e );
        }

        [Obsolete( "This method should no longer be called as the zip file is now created directly in its final destination. You can override OnGatheringZipContentByteProgression to retrieve progress information during the step preceding the creation of the zip file." )]
        [EditorBrowsable( EditorBrowsableState.Never )]
        protected internal virtual void OnCopyingZipByteProgression( object sender, ByteProgressionEventArgs e )
        {
            this.ValidateParams( sender, e );

            if( this.CopyingZipByteProgression != null )
                this.CopyingZipByteProgression( sender, e );
        }

        protected internal virtual void OnGatheringZipContentByteProgression( object sender, ByteProgressionEventArgs e )
        {
            this.ValidateParams( sender, e );

            if( this.GatheringZipContentByteProgression != null )
                this.GatheringZipContentByteProgression( sender, e );
        }

        /// <summary>
        /// Every handler receives the same DiskRequiredEventArgs instance, so any value a handler
        /// sets on it is visible to the caller once this method returns.
        /// </summary>
        protected internal virtual void OnDiskRequired( object sender, DiskRequiredEventArgs e )
        {
            this.ValidateParams( sender, e );

            if( this.DiskRequired != null )
                this.DiskRequired( sender, e );
        }

        #endregion
    }

    #endregion
}
