/*
 * Tracks one file or folder item of a storage on behalf of a StorageHandler: whether it exists,
 * its child handlers keyed by full name, and the actions that create, delete, rename, read and
 * write it. Most public actions pin the handler with AddReference and release it in a finally
 * block, then call RequiresUpdate. RequiresUpdate marks the item's StorageItem as needing an
 * update or as discarded and tells the owning Storage. Subclasses plug in through the abstract
 * members and the virtual On... hooks, which the base calls at fixed points. Writes return a
 * NotifyStream whose close event disposes the storage stream and clears the single-writer flag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Xceed.FileSystem;
using Xceed.Utils.Streams;
#pragma warning disable 419

namespace Xceed.Utils.Storage
{
  internal abstract class StorageItemHandler
  {
    #region NotifyStreamWriteContext class

    /// <summary>
    /// Passed as user data to the write NotifyStream so the close handler can reach the storage
    /// stream it must dispose; StorageStream stays null when writing to a caller-supplied output
    /// stream.
    /// </summary>
    protected class NotifyStreamWriteContext
    {
      public Stream StorageStream;
      public bool OpenPhysicalMediaOnly;
      public Stream OutputStream;
    }

    #endregion NotifyStreamWriteContext class

    #region Private Fields

    private StorageHandler m_handler;
    protected StorageItem m_item;

    /// <summary>
    /// Set by the constructors and changed by Create, Delete and OpenWrite; the default
    /// IsPersistent returns it, which decides whether RequiresUpdate schedules an update or a
    /// discard.
    /// </summary>
    private bool m_exists;

    /// <summary>
    /// These duplicate fields keep state between calls of GetNextUniqueFullName, so later calls
    /// keep counting from where the previous one stopped.
    /// </summary>
    private string m_duplicatePath;
    private string m_duplicateName;
    private string m_duplicateExtension;
    private int m_duplicateIndex;

    /// <summary>
    /// Blocks a second writer; it is set once the storage stream is open and cleared when the write
    /// stream closes or opening fails.
    /// </summary>
    private bool m_openForWriting;
    /// <summary>
    /// Keys are full names compared ordinally ignoring case, so names differing only in case
    /// collide.
    /// </summary>
    private SortedList<string, StorageItemHandler> m_children
      = new SortedList<string, StorageItemHandler>( StringComparer.OrdinalIgnoreCase );

    #endregion Private Fields

    #region Constructors

    protected StorageItemHandler( StorageHandler handler, StorageItem item )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );
      if( item == null )
        throw new ArgumentNullException( "item" );

      m_handler = handler;
      m_item = item;
      m_exists = true;
    }

    /// <summary>
    /// m_item stays null in this constructor, so members reading Item or FullName depend on it
    /// being assigned later.
    /// </summary>
    protected StorageItemHandler( StorageHandler handler, bool exists )
    {
      if( handler == null )
        throw new ArgumentNullException( "handler" );

      m_handler = handler;
      m_exists = exists;
    }

    #endregion Constructors

    #region Public Properties

    public bool Exists
    {
      get
      {
        return m_exists;
      }
    }

    public string FullName
    {
      get
      {
        return m_item.FullName;
      }
    }

    public StorageHandler Handler
    {
      get
      {
        return m_handler;
      }
    }

    #region Item Property

    public StorageItem Item
    {
      get
      {
        return m_item;
      }
    }

    #endregion Item Property

    public abstract bool IsFolder
    {
      get;
    }

    public abstract bool IsRootFolder
    {
      get;
    }

    public string Name
    {
      get
      {
        // The trailing separator of a folder name is trimmed first, so "dir\sub\" gives "sub"
        // rather than an empty string.
        return Xceed.Utils.Paths.Path.GetFileNameSimple( this.FullName.TrimEnd
          ( Xceed.Utils.Paths.Path.DirectorySeparatorChar ) );
      }
    }

    public virtual string ParentFullName
    {
      get
      {
        return GetParentFullName( this.FullName );
      }
    }

    public bool Persistent
    {
      get
      {
        return ( this.Item.Location.Storage != null );
      }
    }

    public long StorageOffset
    {
      get
      {
        return m_item.Location.Offset;
      }
    }

    #endregion Public Properties

    #region Public Static Methods

    public static string GetParentFullName( string fullName )
    {
      // Trims trailing separators before and after taking the directory, then appends exactly one;
      // e.g. "dir\sub\" becomes "dir\", and a top-level "sub\" becomes just the separator.
      return Xceed.Utils.Paths.Path.GetDirectoryNameSimple( fullName.TrimEnd
        ( Xceed.Utils.Paths.Path.DirectorySeparatorChar ) ).TrimEnd
        ( Xceed.Utils.Paths.Path.DirectorySeparatorChar ) +
        Xceed.Utils.Paths.Path.DirectorySeparatorString;
    }

    #endregion Public Static Methods

    #region Public Methods

    #region AddChild Method

    /// <summary>
    /// A child with the same name, ignoring case, is replaced; if the old one already has a storage
    /// its StorageItem is marked Discarded, so the next update drops it.
    /// </summary>
    public void AddChild( StorageItemHandler child )
    {
      string fullName = child.FullName;
      if( m_children.ContainsKey( fullName ) )
      {
        StorageItemHandler existing = m_children[ fullName ];
        if( existing.Persistent )
          existing.Item.State = StorageItemState.Discarded;
        m_children.Remove( fullName );
      }
      m_children.Add( fullName, child );
    }

    #endregion AddChild Method

    #region GetChildItems Method

    public void GetChildItems( List<StorageItemHandler> childItems,
      bool onlyExisting )
    {
      foreach( StorageItemHandler child in m_children.Values )
        if( !onlyExisting || child.Exists )
          childItems.Add( child );
    }

    #endregion GetChildItems Method

    #region Create Method

    public void Create()
    {
      if( this.Exists )
        throw new FileSystemInternalException
          ( "Trying to create an already existing item." );

      this.Handler.AddReference();

      try
      {
        // Exists is set before the hook and RequiresUpdate because the default IsPersistent reads
        // it; set later, RequiresUpdate would treat the new item as not persistent. It is reset if
        // either call throws.
        m_exists = true;
        this.OnCreated( false );
        this.RequiresUpdate();
      }
      catch
      {
        m_exists = false;
        throw;
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    #endregion Create Method

    #region Delete Method

    public void Delete()
    {
      if( !this.Exists )
        throw new FileSystemInternalException
          ( "Trying to delete a non-existing item." );

      this.Handler.AddReference();

      try
      {
        // Cleared first so RequiresUpdate sees a non-persistent item and marks it Discarded when
        // it already has a storage.
        m_exists = false;
        this.OnDeleted();
        this.RequiresUpdate();
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    #endregion Delete Method

    #region ForceFullName Method

    /// <summary>
    /// Changes only the StorageItem's name; unlike RenameTo it leaves the handler's index, the
    /// parent's child list and the children untouched.
    /// </summary>
    public void ForceFullName( string fullName )
    {
      m_item.FullName = fullName;
    }

    #endregion ForceFullName Method

    #region GetNextUniqueFullName Method

    /// <summary>
    /// New names are the base name, the index in braces, then the extension; for "dir\report.txt"
    /// the first call gives "dir\report{2}.txt", the next "dir\report{3}.txt". A name the handler
    /// reports as taken moves to the next index. A free name whose full path is too long keeps its
    /// suffix and loses the last base-name character, e.g. "repor{2}.txt", and it throws once the
    /// base name is empty.
    /// </summary>
    public string GetNextUniqueFullName()
    {
      string name;
      string extension;
      string newName;
      string suffix = null;

      if( m_duplicateIndex == 0 )
      {
        string fullName = this.FullName;
        string localName = this.Name;

        int offset = fullName.LastIndexOf( System.IO.Path.DirectorySeparatorChar );
        // Keeps everything up to and including the last separator; with no separator offset is -1
        // and the kept path is empty.
        m_duplicatePath = fullName.Substring( 0, ( offset + 1 ) );

        name = Xceed.Utils.Paths.Path.GetFileNameWithoutExtensionSimple( localName );
        extension = Xceed.Utils.Paths.Path.GetExtensionSimple( localName );

        m_duplicateName = name;
        // The verbatim "{{{0}}}" holds escaped braces, so String.Format turns it into the index
        // wrapped in literal braces.
        m_duplicateExtension = @"{{{0}}}" + extension;
        // Numbering starts at 2; the post-increment below uses 2 for the first suffix and leaves 3
        // for the next.
        m_duplicateIndex = 2;
      }

      while( true )
      {
        if( suffix == null )
          suffix = String.Format( m_duplicateExtension, m_duplicateIndex++ );

        newName = m_duplicateName + suffix;

        if( this.Handler.NewFileNameUnique( m_duplicatePath + newName ) == false )
        {
          suffix = null;
          continue;
        }

        if( this.FullNameTooLong( m_duplicatePath, newName ) == false )
          break;
        
        if( m_duplicateName.Length == 0 )
          throw new FileSystemNotSupportedException( "Duplicate filename too long.", null );

        // The suffix is kept, so the same number is tried again with the shorter base name.
        m_duplicateName = m_duplicateName.Substring( 0, ( m_duplicateName.Length - 1 ) );
      }

      return m_duplicatePath + newName;
    }

    protected abstract bool FullNameTooLong( string path, string name );

    #endregion GetNextUniqueFullName Method

    #region OpenRead Methods

    public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share )
    {
      return this.OpenRead( session, share, null );
    }

    public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share,
      object context )
    {
      if( !this.Exists )
        throw new FileSystemInternalException
          ( "Trying to open a non-existing item." );

      // An item with no data is served as Stream.Null without asking the storage, so no storage
      // hook runs.
      if( this.Item.Location.DataSize == 0 )
        return Stream.Null;

      this.Handler.AddReference();

      try
      {
        // Prepare storage

        OnPreparingStorageOpenRead( session, share, context );
        Stream baseStream = this.Item.Location.Storage.OpenRead( session, this.Item, session );

        // Prepare read stream

        try
        {
          return OnPreparingReadStream( session, share, baseStream, context );
        }
        catch
        {
          // If the subclass fails to wrap the raw stream it is closed here, since the caller never
          // receives it.
          baseStream.Close();
          throw;
        }
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    #endregion OpenRead Methods

    #region OpenWrite Methods

    public Stream OpenWrite( FileSystemEventsSession session )
    {
      return this.OpenWrite( session, false );
    }

    public Stream OpenWrite( FileSystemEventsSession session, bool createWrite )
    {
      return this.OpenWrite( session, createWrite, false, null );
    }

    /// <summary>
    /// With outputStream, data goes to that stream through the subclass hook and a NotifyStream
    /// only; no storage is opened, no handler reference is taken and the single-writer flag is not
    /// set. Otherwise the item's storage stream is wrapped in TransientStream, then the subclass
    /// hook, then NotifyStream.
    /// </summary>
    public virtual Stream OpenWrite( FileSystemEventsSession session,
      bool createWrite, bool openStorageOnly, Stream outputStream )
    {
      Storage storage;
      Stream storageStream;
      Stream writeStream;
      NotifyStreamWriteContext state;
      NotifyStream notifyWriteStream;

      // A create-write requires a missing item, a plain write an existing one.
      if( createWrite )
      {
        if( this.Exists )
          throw new FileSystemInternalException
            ( "Trying to create an already existing item." );
      }
      else
      {
        if( !this.Exists )
          throw new FileSystemInternalException
            ( "Trying to open a non-existing item." );
      }

      if( m_openForWriting )
        throw new FileSystemNotSupportedException
          ( "Cannot open this file for writing more than once.", null );

      state = new NotifyStreamWriteContext();
      state.StorageStream = null;
      state.OpenPhysicalMediaOnly = openStorageOnly;
      state.OutputStream = outputStream;

      if( outputStream != null )
      {
        writeStream = this.OnPreparingWriteStream( session, outputStream,
          openStorageOnly );

        notifyWriteStream = new NotifyStream( writeStream, state );
        notifyWriteStream.WritingToStream += this.NotifyStream_WritingToStream;
        notifyWriteStream.ClosingStream += ( sender, e ) => this.NotifyStream_ClosingWriteStream( sender, ( NotifyStreamArgs )e );

        return notifyWriteStream;
      }

      this.Handler.AddReference();

      try
      {
        if( createWrite )
        {
          // Exists is set before RequiresUpdate, as in Create, so the new item is scheduled for
          // update.
          m_exists = true;
          this.OnCreated( createWrite );
        }

        // allowAdd is the opposite of createWrite here, and the returned storage is the one the
        // write goes to.
        storage = this.RequiresUpdate( !createWrite );

        storageStream = storage.OpenWrite( session, this.Item, createWrite );
        m_openForWriting = true;

        try
        {
          writeStream = new TransientStream( storageStream );
          writeStream = this.OnPreparingWriteStream( session, writeStream,
            openStorageOnly );

          // Stored so the close handler disposes the storage stream itself, not only the wrapper.
          state.StorageStream = storageStream;

          notifyWriteStream = new NotifyStream( writeStream, state );
          notifyWriteStream.WritingToStream += this.NotifyStream_WritingToStream;
          notifyWriteStream.ClosingStream += ( sender, e ) => this.NotifyStream_ClosingWriteStream( sender, ( NotifyStreamArgs )e );
          return notifyWriteStream;
        }
        catch
        {
          // Undoes the open, the writer flag and, for a create-write, the existence mark before
          // rethrowing.
          storageStream.Close();
          m_openForWriting = false;

          if( createWrite )
            m_exists = false;

          throw;
        }
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    #endregion OpenWrite Methods

    #region RenameTo Method

    /// <summary>
    /// The comparison is exact and case-sensitive, so a change of case alone still goes through the
    /// rename.
    /// </summary>
    public void RenameTo( string fullName )
    {
      if( FullName == fullName )
        return;

      this.Handler.AddReference();
      try
      {
        StorageItemHandler parent = this.Handler.GetItem( this.ParentFullName, false );
        this.RenameTo( parent, fullName );
      }
      finally
      {
        this.Handler.ReleaseReference();
      }
    }

    /// <summary>
    /// Builds a new list from the other handler's children, so later changes to either list do not
    /// affect the other.
    /// </summary>
    public void ReplaceChildren( StorageItemHandler replaced )
    {
      m_children = new SortedList<string, StorageItemHandler>
        ( replaced.m_children, StringComparer.OrdinalIgnoreCase );
    }

    #endregion RenameTo Method

    #region RenameChild Method

    /// <summary>
    /// The old key is removed first; the new key may then take over an entry only when that entry's
    /// item is Unassigned or Discarded, otherwise ItemAlreadyExistsException is raised.
    /// </summary>
    public void RenameChild( StorageItemHandler child, string currentFullName,
      string newFullName )
    {
      m_children.Remove( currentFullName );

      StorageItemHandler existing;

      if( m_children.TryGetValue( newFullName, out existing ) == false )
      {
        m_children.Add( newFullName, child );
        return;
      }

      StorageItemState existingState = existing.Item.State;

      if( ( existingState == StorageItemState.Unassigned ) ||
        ( existingState == StorageItemState.Discarded ) )
      {
        m_children[ newFullName ] = child;
        return;
      }
      
      throw new ItemAlreadyExistsException
        ( string.Format( "RenameChild() is attempting to replace an existing child"
        + " <{0}> of state '{1}' with another item. The existing child should either "
        + "be not in the list or be unassigned or have been discarded.",
        newFullName, existingState ), null );
    }

    #endregion RenameChild Method

    #endregion Public Methods

    #region Protected Methods

    /// <summary>
    /// Renames this item, updates the handler's index and the parent's list, then renames each
    /// child recursively. A child's new name is fullName plus its own Name, with a separator added
    /// for folders, so a folder's fullName must end with a separator. For example, renaming "a\" to
    /// "b\" moves "a\x.txt" to "b\x.txt".
    /// </summary>
    protected void RenameTo( StorageItemHandler parent, string fullName )
    {
      string currentName = this.Item.FullName;

      try
      {
        this.Item.FullName = fullName;
        this.Handler.RenameItem( this, currentName, fullName );
        parent.RenameChild( this, currentName, fullName );

        // Note that this mehod modify the list of children, so a safe copy must
        // be made before scanning it.

        SortedList<string, StorageItemHandler> children = new SortedList<string, StorageItemHandler>
          ( m_children, StringComparer.OrdinalIgnoreCase );

        foreach( StorageItemHandler child in children.Values )
        {
          string childFullName = fullName + child.Name;
          if( child.IsFolder )
            childFullName += System.IO.Path.DirectorySeparatorChar;

          child.RenameTo( this, childFullName );
        }

        this.RequiresUpdate();
      }
      catch
      {
        // Restores the name saved at the start before rethrowing.
        this.Item.FullName = currentName;
        throw;
      }
    }

    #region OnCreated Method

    protected virtual void OnCreated( bool createdForImmediateWrite )
    {
    }

    #endregion OnCreated Method

    #region OnDeleted Method

    protected virtual void OnDeleted()
    {
    }

    #endregion OnDeleted Method

    #region OnPreparingStorageOpenRead Method

    protected virtual void OnPreparingStorageOpenRead( FileSystemEventsSession session,
      FileShare share, object context )
    {
    }

    #endregion OnPreparingStorageOpenRead Method

    #region OnPreparingReadStream Method

    protected virtual Stream OnPreparingReadStream( FileSystemEventsSession session,
      FileShare share, Stream stream, object context )
    {
      return stream;
    }

    #endregion OnPreparingReadStream Method

    #region OnPreparingWriteStream Method

    protected virtual Stream OnPreparingWriteStream(
      FileSystemEventsSession session, Stream stream, bool openStorageOnly )
    {
      return stream;
    }

    #endregion OnPreparingWriteStream Method

    #region OnWritingToStream Method

    protected virtual void OnWritingToStream( NotifyStream stream,
      DataNotifyStreamArgs args )
    {
    }

    #endregion OnWritingToStream Method

    #region OnClosingWriteStream Method

    protected virtual void OnClosingWriteStream( NotifyStream stream,
      NotifyStreamWriteContext notifyStreamWriteContext )
    {
    }

    #endregion OnClosingWriteStream Method

    #region IsPersistent Method

    /// <summary>
    /// Subclasses can override this to change what RequiresUpdate schedules.
    /// </summary>
    protected virtual bool IsPersistent()
    {
      return this.Exists;
    }

    #endregion IsPersistent Method

    protected Storage RequiresUpdate()
    {
      return this.RequiresUpdate( true );
    }

    /// <summary>
    /// A persistent item is marked NeedUpdate and handed to its storage, which the handler finds if
    /// none is assigned. A non-persistent item that has a storage is marked Discarded and handed
    /// over with allowAdd true. Otherwise nothing changes and null is returned.
    /// </summary>
    protected virtual Storage RequiresUpdate( bool allowAdd )
    {
      StorageItem item = this.Item;
      Storage storage = item.Location.Storage;

      if( this.IsPersistent() )
      {
        item.State = StorageItemState.NeedUpdate;

        if( storage == null )
          storage = this.Handler.FindStorageForUpdate( item );

        storage.RequiresUpdate( item, allowAdd );
      }
      else if( storage != null )
      {
        item.State = StorageItemState.Discarded;
        storage.RequiresUpdate( item, true );
      }

      return storage;
    }

    #endregion Protected Methods

    #region Private Methods

    private void NotifyStream_WritingToStream( object sender, DataNotifyStreamArgs args )
    {
      this.OnWritingToStream( sender as NotifyStream, args );
    }

    /// <summary>
    /// The using block disposes the storage stream only after OnClosingWriteStream runs, so the
    /// hook can still use it; for a caller-supplied stream the context's StorageStream is null and
    /// nothing is disposed. The finally block lets the item be opened for writing again even if the
    /// hook throws.
    /// </summary>
    private void NotifyStream_ClosingWriteStream( object sender, NotifyStreamArgs args )
    {
      this.Handler.AddReference();

      NotifyStreamWriteContext notifyStreamWriteContext =
        ( NotifyStreamWriteContext )args.UserData;

      try
      {
        using( notifyStreamWriteContext.StorageStream )
        {
          this.OnClosingWriteStream( sender as NotifyStream, notifyStreamWriteContext );
        }
      }
      finally
      {
        m_openForWriting = false;
        this.Handler.ReleaseReference();
      }
    }

    #endregion Private Methods
  }
}
