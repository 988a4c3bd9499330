using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime;

using Xceed.FileSystem.Threading;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Paths;

namespace Xceed.FileSystem
{
  #region FileSystemItem Class

  /// <summary>
  /// This is the base abstract object from which all file system items are derived.
  /// <para>A "file system item" can be a file or a folder.</para>
  /// <para>To instantiate a particular FileSystemItem, use the concrete classes
  /// derived from this one.</para>
  /// </summary>
  public abstract class FileSystemItem : MarshalByRefObject
  {
    #region PROTECTED XCEEDED FUNCTIONS

    #region VIRTUAL READ-ONLY PROPERTIES

    /// <summary>
    /// Gets the characters that are not allowed in any concrete item name.
    /// </summary>
    protected virtual char[] InvalidChars
    {
      get
      {
        // Overrides may change this set; the Name setter rejects both folder separators on its own
        // regardless.
        return System.IO.Path.GetInvalidPathChars();
      }
    }

    protected virtual IBatchUpdateable BatchUpdateable
    {
      // Default (base) implementation: the root folder, if it supports batch updates.
      get
      {
        // This may be null when the root folder does not implement IBatchUpdateable. It is passed
        // as is to AutoBatchUpdate.
        return this.RootFolder as IBatchUpdateable;
      }
    }

    protected virtual bool DoHasAttributes
    {
      // Default (base) implementation: not a root folder.
      get
      {
        // Root folders report no attributes, so Attributes returns Directory and its setter throws
        // FileSystemNotSupportedException.
        if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
          return false;
        else
          return true;
      }
    }

    protected virtual bool DoHasCreationDateTime
    {
      // Default (base) implementation: not a root folder.
      get
      {
        // Root folders report no creation date, so the getter returns DateTime.MinValue and the
        // setter throws FileSystemNotSupportedException, which DoSetMetadata ignores.
        if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
          return false;
        else
          return true;
      }
    }

    protected virtual bool DoHasLastWriteDateTime
    {
      // Default (base) implementation: not a root folder.
      get
      {
        // Root folders report no last write date, so the getter returns DateTime.MinValue and the
        // setter throws FileSystemNotSupportedException, which DoSetMetadata ignores.
        if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
          return false;
        else
          return true;
      }
    }

    protected virtual bool DoHasLastAccessDateTime
    {
      // Default (base) implementation: not a root folder.
      get
      {
        // Root folders report no last access date, so the getter returns DateTime.MinValue and the
        // setter throws FileSystemNotSupportedException, which DoSetMetadata ignores.
        if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
          return false;
        else
          return true;
      }
    }
    #endregion VIRTUAL READ-ONLY PROPERTIES

    #region VIRTUAL METHODS

    /// <summary>
    /// Ensures a date and time value is valid for this concrete instance.
    /// <para>This method must throw an exception if the date is not valid.</para>
    /// </summary>
    /// <param name="value">Date and time to validate</param>
    protected virtual void EnsureDateIsValid( DateTime value )
    {
      // Default implementation does nothing.
    }

    /// <summary>
    /// Moves this item to the specified destination by copying it and
    /// then deleting the source item.
    /// </summary>
    /// <param name="session">Event session instance to use</param>
    /// <param name="destination">Destination item</param>
    /// <param name="replaceExistingFiles">True to overwrite
    /// existing files at the destination, false otherwise</param>
    /// <remarks>
    /// The object "calling" the method is the source,
    /// the "destination" parameter is the destination.
    /// </remarks>
    protected virtual void DoMoveTo( FileSystemEventsSession session
      , FileSystemItem destination, bool replaceExistingFiles )
    {
      //To avoid renaming the destination and physically deleting the
      //files as a result, we just copy and then explicitely delete the
      //source item here. This is done to make sure the exception are
      //properly handled if the source cannot be deleted either.
      DoCopyTo( session, destination, replaceExistingFiles );

      //If the current item is a folder, check if it is empty
      bool deleteItem = true;
      // A folder that still holds any item after the copy is kept, so the source folder is only
      // removed once it is empty. A file is always deleted.
      if( this is AbstractFolder
        && ( ( AbstractFolder )this ).GetItems( false ).Length != 0 )
      {
        //Don't delete the folder unless it is empty
        deleteItem = false;
      }

      if( deleteItem )
      {
        try
        {
          DoDelete( session );
        }
        catch( Exception ex )
        {
          // Wrapping the delete failure in ItemFailToDeleteException lets ListMoveToCore tell it
          // apart from a copy failure and retry only the delete.
          throw new ItemFailToDeleteException( this, ex );
        }
      }
    }

    protected virtual void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
      // Clients: override this method if your have specific behavior for
      // a file system item type.
    }

    protected virtual void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem targetItem )
    {
      // Clients: override this method if your have specific behavior for
      // a file system item type.

      FileSystemItem.DefaultMethodImplementations.DoApplyPropertiesTo( session, this, targetItem );
    }

    /// <summary>
    /// Conceptually, this means "build a list without the children".
    /// <para>The list contains the chain of items that do not exist yet and are
    /// needed to create this item, parents first.</para>
    /// </summary>
    protected virtual void BuildListForCreate( FileSystemEventsSession session )
    {
      // Example: creating /a/b/c when only /a exists walks c, then b, stops at /a, and queues b
      // then c, so each parent is created before its child.
      List<FileSystemItem> itemsToCreate = new List<FileSystemItem>();

      FileSystemItem current = this;

      do
      {
        // Reaching a root folder means even the root does not exist, and a root cannot be created.
        // This check also keeps the walk from moving on to a root's ParentFolder, which is null.
        if( current is AbstractFolder
          && ( ( AbstractFolder )current ).IsRoot )
        {
          throw new ItemIsRootFolderException( "An attempt was made to create a root folder. If the root folder is a removable drive, make sure a disk is inserted.", current );
        }

        // Insert the item at the beginning (root folders first).
        itemsToCreate.Insert( 0, current );

        current = current.ParentFolder;
      }
      while( !current.Exists );

      foreach( FileSystemItem item in itemsToCreate )
      {
        session.OnNewItemToProcess( item, null );
      }
    }

    internal void BuildAndListCreate( FileSystemEventsSession session )
    {
      // One batch update spans both building and processing the list, so every missing level is
      // created inside the same batch.
      using( new AutoBatchUpdate( this.BatchUpdateable, session.Events, session.UserData ) )
      {
        this.BuildListForCreate( session );
        this.ListCreate( session );
      }
    }
    #endregion VIRTUAL METHODS

    #region STATIC METHODS

    /// <summary>
    /// Checks if an exception is a FileSystemException.
    /// <para>If it's the case, this method updates the reference on the exception to point
    /// to the passed-in item.</para>
    /// <para>If the exception is not a public exception catchable by the calling high-level
    /// code, the method converts it to a FileSystemInternalException.</para>
    /// </summary>
    /// <param name="item">Item that was processed when the exception was thrown</param>
    /// <param name="except">Exception that was thrown when processing the item</param>
    protected static bool PrepareException( FileSystemItem item, ref Exception except )
    {
      // The return value tells the caller how to rethrow. True means the original exception may go
      // out unchanged with "throw;", keeping its stack trace. False means it was replaced by a
      // FileSystemInternalException, and the caller must "throw ex" to raise the replacement.
      bool functionResult = true;

      FileSystemException fsEx = except as FileSystemException;

      if( fsEx != null )
      {
        // An Item already set by deeper code is kept, so the innermost failing item is reported
        // rather than the outer item whose call caught the exception.
        if( fsEx.Item == null )
        {
          fsEx.Item = item;
        }
        return functionResult;
      }

      // The exception was not a FileSystemException.

      bool bIsPublicException;
      // A null item falls back to the shared filter, since the virtual IsPublicException needs an
      // instance.
      if( item != null )
      {
        bIsPublicException = item.IsPublicException( except );
      }
      else
      {
        bIsPublicException = Xceed.Utils.Exceptions.ExceptionFilter.IsPublicException( except );
      }

      if( bIsPublicException )
        return functionResult;

      functionResult = false;

      // Convert the exception to a FileSystemInternalException.
      except = new FileSystemInternalException( item, except );

      return functionResult;
    }

    internal static class DefaultMethodImplementations
    {
      public static void DoApplyPropertiesTo(
          FileSystemEventsSession session, FileSystemItem sourceItem, FileSystemItem targetItem )
      {
        // A null on either side is a silent no-op, not an error.
        if( ( sourceItem == null ) || ( targetItem == null ) )
          return;

        // Each value stays null when the source does not support it, so DoSetMetadata skips it.
        FileAttributes? attributes = null;
        DateTime? creationDateTime = null;
        DateTime? lastWriteDateTime = null;
        DateTime? lastAccessDateTime = null;
        // extraMetadata is opaque here: the base DoGetMetadata leaves it null and the base
        // DoSetMetadata ignores it. Only overriding pairs give it meaning.
        object extraMetadata = null;

        sourceItem.DoGetMetadata(
            session
          , targetItem
          , ref creationDateTime
          , ref lastWriteDateTime
          , ref lastAccessDateTime
          , ref attributes
          , ref extraMetadata );

        targetItem.DoSetMetadata(
            session
          , sourceItem
          , creationDateTime
          , lastWriteDateTime
          , lastAccessDateTime
          , attributes
          , extraMetadata );
      }
    }
    #endregion STATIC METHODS

    #endregion PROTECTED XCEEDED FUNCTIONS

    #region PUBLIC CONSTRUCTORS

    protected FileSystemItem()
    {
      // Every construction verifies the license; if VerifyLicense throws, no item is created.
      Licenser.VerifyLicense();
    }
    #endregion PUBLIC CONSTRUCTORS

    #region PUBLIC READ-ONLY PROPERTIES

    /// <summary>
    /// If this item is on a host file, this string corresponds to the full path to this item
    /// in the host file, prefixed by the hosted full name of the host file. If this item is
    /// not on a host file, the HostedFullName will be the same as <see cref="FullName"/>.
    /// </summary>
    ///
    public virtual string HostedFullName
    {
      get
      {
        if( this.HostFile == null )
          return this.FullName;

        string currentFullLocalName = this.FullName;

        // Example: a host HostedFullName "H" and a FullName "a" give "H", the separator, then "a".
        // A FullName already starting with the separator does not get a second one. Nested host
        // files chain, since the host's name is built the same way.
        if( !currentFullLocalName.StartsWith( FileSystemItem.FolderSeparator ) )
          currentFullLocalName = FileSystemItem.FolderSeparator + currentFullLocalName;

        return this.HostFile.HostedFullName + currentFullLocalName;
      }
    }

    public virtual AbstractFile HostFile
    {
      get
      {
        // Default implementation always returns null since the object is not in a host file.
        return null;
      }
    }
    #endregion PUBLIC READ-ONLY PROPERTIES

    #region PUBLIC STATIC FIELDS

    public static readonly string FolderSeparator = Xceed.Utils.Paths.Path.DirectorySeparatorString;

    public static readonly string AltFolderSeparator = Xceed.Utils.Paths.Path.AltDirectorySeparatorString;
    #endregion PUBLIC STATIC FIELDS

    #region PUBLIC PROPERTIES

    /// <summary>
    /// Gets or sets the concrete name for the file system item.
    /// </summary>
    /// <returns>
    /// Returns the concrete name of the file system item, including the extension.
    /// </returns>
    ///
    public string Name
    {
      get
      {
        try
        {
          return this.DoName;
        }
        catch( Exception ex )
        {
          // "throw;" keeps the original stack trace; "throw ex" raises the
          // FileSystemInternalException that PrepareException put in ex. Every public member of
          // this class uses this same pattern.
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }

      set
      {
        if( value == null )
        {
          throw new ArgumentNullException();
        }

        // Check if the name ends with spaces.
        value = value.TrimEnd();

        // Check if the new name is empty or contains only spaces.
        if( value.Length == 0 )
        {
          // Trailing whitespace was removed above, so "   " arrives here empty and "a.txt  " is
          // renamed to "a.txt". Leading whitespace is kept.
          throw new ArgumentException( "The new name is empty or contains only whitespace." );
        }

        // Check if the new name contains a path.
        if( value.IndexOfAny( new char[] { Xceed.Utils.Paths.Path.DirectorySeparatorChar, Xceed.Utils.Paths.Path.AltDirectorySeparatorChar } ) != -1 )
        {
          // Separators are checked separately because the default InvalidChars come from
          // Path.GetInvalidPathChars, which does not contain directory separators.
          throw new ArgumentException( "The new name contains a path." );
        }

        // Check if the new name contains invalid characters.
        if( value.IndexOfAny( this.InvalidChars ) != -1 )
        {
          throw new ArgumentException( "The new name contains invalid characters." );
        }

        // The root check comes after argument validation, so a bad name on a root reports the
        // ArgumentException first.
        if( ( this is AbstractFolder ) && ( ( AbstractFolder )this ).IsRoot )
          throw new ItemIsRootFolderException( this );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoName = value;
          }
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets the full path to the physical file or folder.
    /// </summary>
    /// <returns>
    /// The full path to the physical file or folder, including the name.
    /// </returns>
    ///
    public string FullName
    {
      get
      {
        try
        {
          return this.DoFullName;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Indicates whether the file system item has attributes.
    /// </summary>
    /// <returns>
    /// True if the file system item has attributes; otherwise false.
    /// </returns>
    /// 
    public bool HasAttributes
    {
      get
      {
        try
        {
          return this.DoHasAttributes;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }
    /// <summary>
    /// Gets or sets the attributes of the file system item (physical file or folder on the disk).
    /// </summary>
    /// <returns>
    /// The attributes of the file system item (physical file or folder on the disk).
    /// </returns>
    /// 
    public FileAttributes Attributes
    {
      get
      {
        // An item without attributes never throws here. This is also why the ReadOnly checks in
        // the date setters pass for such items.
        if( !this.HasAttributes )
        {
          // Always return the appropriate value if this item does not support attributes.
          return ( this is AbstractFolder ) ? FileAttributes.Directory : FileAttributes.Normal;
        }

        try
        {
          return this.DoAttributes;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }

      set
      {
        if( !this.HasAttributes )
        {
          throw new FileSystemNotSupportedException( "This item does not support attributes.", this );
        }

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoAttributes = value;
          }
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Indicates whether the file system item has a creation date and time.
    /// </summary>
    /// <returns>
    /// True if the file system item has a creation date and time, else false.
    /// </returns>
    /// 
    public bool HasCreationDateTime
    {
      get
      {
        try
        {
          return this.DoHasCreationDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets or sets the creation date time of the file system item (physical file or folder on the disk).
    /// </summary>
    /// <returns>
    /// The creation date time of the file system item (physical file or folder on the disk).
    /// </returns>
    ///
    public DateTime CreationDateTime
    {
      get
      {
        if( !this.HasCreationDateTime )
        {
          // Always return the appropriate value if this item does not support a creation date and time.
          return DateTime.MinValue;
        }

        try
        {
          return this.DoCreationDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }      
      }
      set
      {
        if( !this.HasCreationDateTime )
        {
          throw new FileSystemNotSupportedException( "This item does not support a creation date and time.", this );
        }

        // Read-only items refuse date changes. For items without attributes, Attributes returns
        // Directory or Normal, so this check passes.
        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        {
          throw new ItemIsReadOnlyException( this );
        }

        // Validation runs outside the try, so its exception reaches the caller without going
        // through PrepareException.
        this.EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoCreationDateTime = value;
          }
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Indicates whether the file system item has a last write date and time.
    /// </summary>
    /// <returns>
    /// True if the file system item has a last write date and time, else false.
    /// </returns>
    /// 
    public bool HasLastWriteDateTime
    {
      get
      {
        try
        {
          return this.DoHasLastWriteDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets or sets the last write time of the file system item (physical file or folder on the disk).
    /// </summary>
    /// <returns>
    /// The last write time of the file system item (physical file or folder on the disk).
    /// </returns>
    ///  
    public DateTime LastWriteDateTime
    {
      get
      {
        if( !this.HasLastWriteDateTime )
        {
          // Always return the appropriate value if this item does not support a last write date and time.
          return DateTime.MinValue;
        }

        try
        {
          return this.DoLastWriteDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }

      set
      {
        if( !this.HasLastWriteDateTime )
        {
          throw new FileSystemNotSupportedException( "This item does not support a last write date and time.", this );
        }

        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        {
          throw new ItemIsReadOnlyException( this );
        }

        this.EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastWriteDateTime = value;
          }
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Indicates whether the file system item has a last access date and time.
    /// </summary>
    /// <returns>
    /// True if the file system item has a last access date and time, else false.
    /// </returns>
    /// 
    public bool HasLastAccessDateTime
    {
      get
      {
        try
        {
          return this.DoHasLastAccessDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets or sets the last access time of the file system item (physical file or folder on the disk).
    /// </summary>
    /// <returns>
    /// The last access time of the file system item (physical file or folder on the disk).
    /// </returns>
    /// 
    public DateTime LastAccessDateTime
    {
      get
      {
        if( !this.HasLastAccessDateTime )
        {
          // Always return the appropriate value if this item does not support a last access date and time.
          return DateTime.MinValue;
        }

        try
        {
          return this.DoLastAccessDateTime;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
      set
      {
        if( !this.HasLastAccessDateTime )
        {
          throw new FileSystemNotSupportedException( "This item does not support a last access date and time.", this );
        }

        if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        {
          throw new ItemIsReadOnlyException( this );
        }

        this.EnsureDateIsValid( value );

        try
        {
          using( new AutoBatchUpdate( this.BatchUpdateable ) )
          {
            this.DoLastAccessDateTime = value;
          }
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets the physical folder that contains the file system item.
    /// </summary>
    /// <returns>
    /// The physical folder that contains the file system item or null if it is a root folder without a parent.
    /// </returns>
    /// 
    public AbstractFolder ParentFolder
    {
      get
      {
        // A root returns null without asking DoParentFolder.
        if( ( this is AbstractFolder ) && ( ( AbstractFolder )this ).IsRoot )
          return null;

        try
        {
          return this.DoParentFolder;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Gets the root folder of the file system item.
    /// </summary>
    /// <returns>
    /// The root folder of the file system item.
    /// </returns>
    ///
    public AbstractFolder RootFolder
    {
      get
      {
        // A root is its own root folder, which makes the default BatchUpdateable of a root the
        // root itself.
        if( ( this is AbstractFolder ) && ( ( AbstractFolder )this ).IsRoot )
          return ( AbstractFolder )this;

        try
        {
          return this.DoRootFolder;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }

    /// <summary>
    /// Indicates whether the file system item exists.
    /// </summary>
    /// <returns>
    /// True if the file system item exists; otherwise false.
    /// </returns>
    /// 
    public bool Exists
    {
      get
      {
        try
        {
          return this.DoExists;
        }
        catch( Exception ex )
        {
          if( PrepareException( this, ref ex ) )
            throw;
          else
            throw ex;
        }
      }
    }
    #endregion PUBLIC PROPERTIES

    #region PUBLIC METHODS

    /// <summary>
    /// Refreshes the information (mainly synchronizes external changes the
    /// base component).
    /// </summary>
    public void Refresh()
    {
      this.Refresh( FileSystemEvents.Empty, null );
    }

    /// <summary>
    /// Refreshes the information of the calling instance.
    /// </summary>
    /// <param name="events">Events to use for this operation</param>
    /// <param name="userData">User data associated with the events of this operation</param>
    /// <exception cref="System.ArgumentNullException">events is null.</exception>
    public void Refresh( FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // Only this item is queued. The loop pulls pairs until the session returns null, so any
        // pair queued during a refresh is processed as well.
        session.OnNewItemToProcess( this, null );

        ItemPair pair;
        do
        {
          pair = session.GetNextItemPair( false );
          if( pair != null )
          {
            pair.current.DoRefresh( session );
          }
        }
        while( pair != null );
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    /// <summary>
    /// Returns the full name of the item.
    /// </summary>
    public override string ToString()
    {
      return this.FullName;
    }
    #endregion PUBLIC METHODS

    #region CREATE

    /// <summary>
    /// Creates the calling instance if it does not yet exist.
    /// </summary>
    /// <exception cref="Xceed.FileSystem.ItemIsRootFolderException">Operation is not allowed on a root folder.</exception>
    public void Create()
    {
      this.Create( FileSystemEvents.Empty, null );
    }

    /// <summary>
    /// Creates the calling instance if it does not yet exist.
    /// </summary>
    /// <param name="events">The events.</param>
    /// <param name="userData">The user data.</param>
    /// <exception cref="System.ArgumentNullException">events is null.</exception>
    /// <exception cref="Xceed.FileSystem.ItemIsRootFolderException">Operation is not allowed on a root folder.</exception>
    public void Create( FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        this.BuildAndListCreate( session );
        this.OnCreated( session );
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    protected virtual void ListCreate( FileSystemEventsSession session )
    {
      // Even if the processing of the item fails with a non-retry false
      // outcome, we always continue the processing of subsequent items.
      ItemPair pair;
      do
      {
        pair = session.GetNextItemPair( false );
        if( pair != null )
        {
          this.ListCreateCore( session, pair );

          session.OnItemCompleted();
        }
      }
      while( pair != null );
    }

    protected virtual void ListCreateCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      if( currentItemPair != null )
      {
        currentItemPair.current.DoCreate( session );
      }
    }

    protected virtual void OnCreated( FileSystemEventsSession session )
    {
      // Does nothing by default, override.
    }
    #endregion CREATE ---------------------------------------------------------

    #region DELETE

    /// <summary>
    /// Deletes the current instance.
    /// </summary>
    /// <exception cref="Xceed.FileSystem.ItemIsRootFolderException">Operation is not allowed on a root folder.</exception>
    public void Delete()
    {
      this.Delete( FileSystemEvents.Empty, null );
    }

    /// <summary>
    /// Deletes the calling instance.
    /// </summary>
    /// <param name="events">The events to use for this operation.</param>
    /// <param name="userData">The user data associated with the events of this operation.</param>
    /// <exception cref="System.ArgumentNullException">events is null.</exception>
    /// <exception cref="Xceed.FileSystem.ItemIsRootFolderException">Operation is not allowed on a root folder.</exception>
    public void Delete( FileSystemEvents events, object userData )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        // This is a single batch update around listing and deleting the whole set of items.
        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          // A delete has no destination, so null is passed.
          this.BuildList( session, null, false, true, true, new Filter[] { } );
          this.ListDelete( session );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    protected virtual void ListDelete( FileSystemEventsSession session )
    {
      // Even if the processing of the item fails with a non-retry false
      // outcome, we always continue the processing of subsequent items.
      ItemPair pair;
      do
      {
        pair = session.GetNextItemPair( false );
        if( pair != null )
        {
          this.ListDeleteCore( session, pair );

          session.OnItemCompleted();
        }
      }
      while( pair != null );
    }

    protected virtual void ListDeleteCore( FileSystemEventsSession session, ItemPair currentItemPair )
    {
      bool retry = false;
      do
      {
        try
        {
          bool deleteItem = true;

          if( currentItemPair.current is AbstractFolder
            && ( ( AbstractFolder )currentItemPair.current ).GetItems( false ).Length != 0 )
          {
            // Always correct this one here to avoid deleting
            // a folder that was queued for deletion before some
            // of its children were queued: for example, one could
            // queue the folder then decide to queue one of its
            // children when processing the OnAfterFolder event.
            deleteItem = false;
          }

          if( deleteItem )
          {
            currentItemPair.current.DoDelete( session );
          }

          retry = false;
        }
        catch( Exception ex )
        {
          // An action other than Throw or Retry leaves this item in place and moves on to the next
          // pair.
          ItemExceptionAction action = session.OnException( ex );

          // Always stop the process on the first non-retry exception.
          if( action == ItemExceptionAction.Throw )
            throw;

          // Retry repeats the same pair; any other action leaves the loop.
          retry = ( action == ItemExceptionAction.Retry );
        }
      }
      while( retry );
    }
    #endregion DELETE ---------------------------------------------------------

    #region COPY-MOVE HELPER METHODS

    public FileSystemItem CopyTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.CopyTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    /// <summary>
    /// Creates a session event instance, call the this.OnSessionCreated and
    /// destination.OnSessionCreatedDestination methods on that instance.
    /// </summary>
    /// <param name="events">The events received by the calling Copy or Move To method.</param>
    /// <param name="userData">The user data received by the calling Copy or Move To method.</param>
    /// <param name="destination">The destination item passed to the calling Copy or Move To method.</param>
    /// <returns></returns>
    protected virtual FileSystemEventsSession CreateSession( FileSystemEvents events, object userData, FileSystemItem destination )
    {
      FileSystemEventsSession session = events.CreateSession( this, userData );

      // The source hook runs before the destination's, and the destination receives the source
      // even though the operation has not started.
      this.OnSessionCreated( session, destination );

      // Recursive call. The source is not in a standard state when this method
      // is called, but we need access to the source in the target for some
      // implementations.
      destination.OnSessionCreatedDestination( session, this );

      return session;
    }

    /// <summary>
    /// Called after the session instance has been created to see if the methods
    /// of the current item should change the session.
    /// </summary>
    /// <param name="session">Current session.</param>
    /// <param name="destinationItem">Destination item for the operation.</param>
    protected virtual void OnSessionCreated( FileSystemEventsSession session, FileSystemItem destinationItem )
    {
      // Does nothing by default.
    }

    /// <summary>
    /// Called after the session instance has been created to see if the methods
    /// of the current item should change the session.
    /// </summary>
    /// <param name="session">Current session.</param>
    /// <param name="sourceItem">Source item for the operation.</param>
    protected virtual void OnSessionCreatedDestination( FileSystemEventsSession session, FileSystemItem sourceItem )
    {
      // Does nothing by default.
    }
    #endregion COPY-MOVE HELPER METHODS

    #region COPY
    /// <summary>
    /// Copies the current item to the specified folder.
    /// </summary>
    /// <param name="events">Events to use for this operation.</param>
    /// <param name="userData">User data associated with the events of this operation.</param>
    /// <param name="destinationFolder">The destination folder.</param>
    /// <param name="replaceExistingFiles">if set to <c>true</c> [replace existing files].</param>
    /// <returns>The destination item.</returns>
    /// 
    public FileSystemItem CopyTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      // Argument and root checks sit outside the try, so their exceptions reach the caller without
      // passing through PrepareException.
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        // A folder is copied into a subfolder of the same name under destinationFolder: copying
        // folder X into D targets D's folder X. A file targets D itself.
        FileSystemEventsSession session = this.CreateSession( events, userData, destinationFolder );

        // If this is a folder, get the target folder item.
        FileSystemItem targetItemPath =
          this is AbstractFolder ? destinationFolder.GetFolder( this.Name )
          : destinationFolder;

        // All the items in this, including this will be copied to the
        // parent item targetItemPath.
        this.BuildList( session, targetItemPath, true, true, true, new Filter[] { } );

        // The batch update covers only the destination, since a copy changes only that side.
        using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
        {
          return this.ListCopyTo( session, replaceExistingFiles );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    protected virtual FileSystemItem ListCopyTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      // The first pair dequeued is kept; its target is what this method returns.
      ItemPair rootParentPair = session.GetNextItemPair( true );

      ItemPair currentPair = rootParentPair;

      do
      {
        // If the list is empty this pair is null, the body never runs and
        // FileSystemInternalException is raised below.
        if( currentPair != null )
        {
          this.ListCopyToCore( session, currentPair, replaceExistingFiles );

          session.OnItemCompleted();

          currentPair = session.GetNextItemPair( true );
        }
      }
      while( currentPair != null );

      // With a manager, ListCopyToCore only queued the items. This call, with true, runs after the
      // last item is queued and before the target is returned.
      IMultiThreadManager manager = session.MultiThreadManager;
      if( manager != null )
        manager.ProcessItems( true );

      if( rootParentPair != null )
        return rootParentPair.target;
      else
        throw new FileSystemInternalException( "The firstItemPair is null in ListCopyTo" );
    }

    protected virtual void ListCopyToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
      bool retry = false;
      do
      {
        try
        {
          FileSystemItem sourceItem = currentItemPair.current;
          FileSystemItem targetItem = currentItemPair.target;

          IMultiThreadManager manager = session.MultiThreadManager;

          // Without a manager the copy runs inline. With one, each item is wrapped and queued, and
          // ProcessItems(false) follows each queue.
          if( manager == null )
          {
            sourceItem.DoCopyTo( session, targetItem, replaceExistingFiles );
          }
          else
          {
            IMultiThreadItem mtItem = null;

            if( sourceItem is AbstractFile )
            {
              mtItem = new AbstractFile.FileMultiThreadItem( session, currentItemPair, replaceExistingFiles );
            }
            else if( sourceItem is AbstractFolder )
            {
              mtItem = new AbstractFolder.FolderMultiThreadItem( session, currentItemPair, replaceExistingFiles );
            }
            else
            {
              // Only files and folders can be queued. Any other kind is an internal error and goes
              // through the session exception handler like a copy failure.
              throw new FileSystemInternalException( sourceItem );
            }

            manager.QueueItem( mtItem );
            manager.ProcessItems( false );
          }

          retry = false;
        }
        catch( Exception ex )
        {
          // Bytes reported for the failed attempt are rolled back before the handler decides, so a
          // retry or an ignored failure does not leave them counted.
          session.OnUndoBytesProcessed();
          ItemExceptionAction action = session.OnException( ex );

          // Always stop the process on the first non-retry exception.
          if( action == ItemExceptionAction.Throw )
            throw;

          retry = ( action == ItemExceptionAction.Retry );
        }
      }
      while( retry );

      // File bytes are marked complete after the retry loop, whether the copy succeeded or the
      // failure was ignored.
      if( currentItemPair.current is AbstractFile )
      {
        session.OnBytesCompleted();
      }
    }
    #endregion COPY

    #region MOVE

    public FileSystemItem MoveTo( AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      return this.MoveTo( FileSystemEvents.Empty, null, destinationFolder, replaceExistingFiles );
    }

    public FileSystemItem MoveTo( FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles )
    {
      if( destinationFolder == null )
        throw new ArgumentNullException( "destinationFolder" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
        throw new ItemIsRootFolderException( this );

      try
      {
        // Unlike CopyTo, the session comes straight from events.CreateSession, so OnSessionCreated
        // and OnSessionCreatedDestination are not called for a move.
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // If this is a folder, get the target folder item.
        FileSystemItem targetItemPath =
          this is AbstractFolder ? destinationFolder.GetFolder( this.Name )
          : destinationFolder;

        // All the items in this, including this will be moved to the
        // parent item targetItemPath.
        this.BuildList( session, targetItemPath, false, true, true, new Filter[] { } );

        // Both sides change during a move, so the source and the destination each get a batch
        // update; the inner one ends first.
        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          using( new AutoBatchUpdate( destinationFolder.BatchUpdateable, events, userData ) )
          {
            return this.ListMoveTo( session, replaceExistingFiles );
          }
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    protected virtual FileSystemItem ListMoveTo( FileSystemEventsSession session, bool replaceExistingFiles )
    {
      ItemPair pair;
      ItemPair lastItemPair = null;
      do
      {
        pair = session.GetNextItemPair( true );
        if( pair != null )
        {
          lastItemPair = pair;
          this.ListMoveToCore( session, pair, replaceExistingFiles );

          session.OnItemCompleted();
        }
      }
      while( pair != null );

      // This returns the target of the last pair processed, unlike ListCopyTo, which returns the
      // first. An empty list raises FileSystemInternalException.
      if( lastItemPair != null )
        return lastItemPair.target;
      else
        throw new FileSystemInternalException( "The lastItemPair is null in ListMoveTo" );
    }

    protected virtual void ListMoveToCore( FileSystemEventsSession session, ItemPair currentItemPair, bool replaceExistingFiles )
    {
      // Even if the processing of the item fails with a non-retry false
      // outcome, we always continue the processing of subsequent items.
      if( currentItemPair != null )
      {
        bool retry = false;
        // Set once a DoMoveTo attempt fails with ItemFailToDeleteException, which DoMoveTo raises
        // only after its copy succeeded. From then on a retry calls DoDelete alone, so the already
        // copied item is not copied a second time.
        bool deleteMode = false;
        do
        {
          try
          {
            if( deleteMode )
            {
              currentItemPair.current.DoDelete( session );
            }
            else
            {
              // DoMoveTo copies, then deletes the source. A folder that still has children after
              // the copy is left in place.
              currentItemPair.current.DoMoveTo( session, currentItemPair.target, replaceExistingFiles );
            }
            retry = false;
          }
          catch( Exception ex )
          {
            if( deleteMode )
            {
              // In delete mode every failure is rewrapped as ItemFailToDeleteException, so the
              // handler keeps seeing a delete failure on each retry.
              ex = new ItemFailToDeleteException( currentItemPair.current, ex );
            }
            else
              deleteMode = ( ( ex is ItemFailToDeleteException ) );

            // Bytes are rolled back only for a failed copy. When the copy succeeded and just the
            // delete failed, the copied bytes stay counted.
            if( !deleteMode )
              session.OnUndoBytesProcessed();

            ItemExceptionAction action = session.OnException( ex );

            // Always stop the process on the first non-retry exception.
            if( action == ItemExceptionAction.Throw )
              throw;

            retry = ( action == ItemExceptionAction.Retry );
          }
        }
        while( retry );

        // Files report their bytes as completed even when the failure was ignored rather than
        // retried. Folders report nothing here.
        if( currentItemPair.current is AbstractFile )
          session.OnBytesCompleted();
      }
    }
    #endregion MOVE

    #region APPLY PROPERTIES

    internal void ApplyPropertiesFrom( FileSystemItem sourceItem )
    {
      this.ApplyPropertiesFrom( FileSystemEvents.Empty, null, sourceItem );
    }

    internal void ApplyPropertiesFrom( FileSystemEvents events, object userData, FileSystemItem sourceItem )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( sourceItem == null )
        throw new ArgumentNullException( "sourceItem" );

      AbstractFolder folder = this as AbstractFolder;
      if( ( folder != null ) && folder.IsRoot )
        throw new ItemIsRootFolderException( this );

      // Both ends must be non-root, since roots expose no attributes or dates to read or write.
      folder = sourceItem as AbstractFolder;
      if( ( folder != null ) && folder.IsRoot )
        throw new ItemIsRootFolderException( sourceItem );

      // A read-only target is rejected up front; otherwise the date setters would fail partway
      // through.
      if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( this );

      try
      {
        // The session's current item is the source, and this item is passed as the target.
        FileSystemEventsSession session = events.CreateSession( sourceItem, userData );
        using( new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( sourceItem, this );

          ItemPair pair;
          do
          {
            pair = session.GetNextItemPair( false );
            if( pair != null )
            {
              // The base DoApplyPropertiesFrom does nothing, so the target only changes when its
              // type overrides it.
              pair.target.DoApplyPropertiesFrom( session, pair.current );
            }
          }
          while( pair != null );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }

    /// <summary>
    /// Applies the properties and metadata of the current item to the specified item.
    /// </summary>
    /// <param name="targetItem">The item that receives the properties.</param>
    public void ApplyPropertiesTo( FileSystemItem targetItem )
    {
      this.ApplyPropertiesTo( FileSystemEvents.Empty, null, targetItem );
    }

    /// <summary>
    /// Applies the properties and metadata of the current item to the specified item.
    /// </summary>
    /// <param name="events">Events to use for this operation.</param>
    /// <param name="userData">User data associated with the events of this operation.</param>
    /// <param name="targetItem">The item that receives the properties.</param>
    public void ApplyPropertiesTo( FileSystemEvents events, object userData, FileSystemItem targetItem )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      if( targetItem == null )
        throw new ArgumentNullException( "targetItem" );

      if( this is AbstractFolder && ( ( AbstractFolder )this ).IsRoot )
        throw new ItemIsRootFolderException( this );

      if( targetItem is AbstractFolder && ( ( AbstractFolder )targetItem ).IsRoot )
        throw new ItemIsRootFolderException( targetItem );

      // A read-only target is rejected before any metadata is written.
      if( ( targetItem.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
        throw new ItemIsReadOnlyException( targetItem );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        using( new AutoBatchUpdate( targetItem.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, targetItem );

          ItemPair pair;
          do
          {
            pair = session.GetNextItemPair( false );
            if( pair != null )
            {
              // By default this reads the source's metadata and writes it to the target through
              // DefaultMethodImplementations.
              pair.current.DoApplyPropertiesTo( session, pair.target );
            }
          }
          while( pair != null );
        }
      }
      catch( Exception ex )
      {
        if( PrepareException( this, ref ex ) )
          throw;
        else
          throw ex;
      }
    }
    #endregion APPLY PROPERTIES

    #region BUILD LIST

    //If a new derived concrete class for a particular provider is created based
    //upon this class, this method MUST be overriden to create the desired
    //hierarchical object inside. If all you need is to just change something,
    //then call the base one before you update (don't forget to update the
    //ParentItemPath with the var in the returned list).

    /// <summary>
    /// Creates the list of direct item relations (one item may be added to the list more than once).
    /// </summary>
    /// <param name="session">The session.</param>
    /// <param name="destination">The Destination item.</param>
    /// <param name="forward">if set to <c>true</c> [forward].</param>
    /// <param name="recursive">if set to <c>true</c> [recursive].</param>
    /// <param name="includeFolders">if set to <c>true</c> [include folders].</param>
    /// <param name="filters">The filters.</param>
    protected internal abstract void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters );
    #endregion BUILD LIST

    #region VIRTUAL ABSTRACT READ-ONLY PROPERTIES

    protected abstract string DoName
    {
      get;
      set;
    }

    protected abstract string DoFullName
    {
      get;
    }

    protected abstract FileAttributes DoAttributes
    {
      get;
      set;
    }

    protected abstract DateTime DoCreationDateTime
    {
      get;
      set;
    }

    protected abstract DateTime DoLastWriteDateTime
    {
      get;
      set;
    }

    protected abstract DateTime DoLastAccessDateTime
    {
      get;
      set;
    }

    protected abstract AbstractFolder DoParentFolder
    {
      get;
    }

    protected abstract AbstractFolder DoRootFolder
    {
      get;
    }

    protected abstract bool DoExists
    {
      get;
    }
    #endregion VIRTUAL ABSTRACT READ-ONLY PROPERTIES

    #region VIRTUAL ABSTRACT CREATE METHODS

    /// <summary>
    /// Refreshes the information of the current instance.
    /// </summary>
    /// <param name="session">The session.</param>
    protected abstract void DoRefresh( FileSystemEventsSession session );

    protected internal abstract void DoCreate( FileSystemEventsSession session );

    /// <summary>
    /// Deletes the current instance.
    /// </summary>
    /// <param name="session">The session.</param>
    protected internal abstract void DoDelete( FileSystemEventsSession session );
    #endregion VIRTUAL ABSTRACT CREATE METHODS

    #region VIRTUAL ABSTRACT COPY METHODS

    /// <summary>
    /// Copies the physical file or folder to the destination.
    /// </summary>
    /// <param name="session">The event session</param>
    /// <param name="destination">The location to which the physical file or folder should be copied</param>
    /// <param name="replaceExistingFiles">if set to <c>true</c> indicates that existing files should be overwritten</param>
    protected abstract void DoCopyTo( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles );
    #endregion VIRTUAL ABSTRACT COPY METHODS

    #region PUBLIC ABSTRACT METHODS

    public abstract bool IsSameAs( FileSystemItem target );
    #endregion PUBLIC ABSTRACT METHODS

    #region PROTECTED ABSTRACT METHODS

    protected abstract bool IsPathRooted( string path );
    #endregion PROTECTED ABSTRACT METHODS

    #region PROTECTED READ-ONLY PROPERTIES

    #endregion PROTECTED READ-ONLY PROPERTIES

    #region PROTECTED VIRTUAL METHODS

    /// <summary>
    /// Indicates whether the specified exception may be passed as is to the calling code.
    /// </summary>
    protected virtual bool IsPublicException( Exception exception )
    {
      return Xceed.Utils.Exceptions.ExceptionFilter.IsPublicException( exception );
    }

    #region Metadata protection

    /// <summary>
    /// Gets all usual metadata from this item, including a creation and time, a last
    /// write time, a last access time and attributes (Archive, Hidden, etc.).
    /// </summary>
    protected virtual void DoGetMetadata(
        FileSystemEventsSession session
      , FileSystemItem targetItem
      , ref DateTime? creationDateTime
      , ref DateTime? lastWriteDateTime
      , ref DateTime? lastAccessDateTime
      , ref FileAttributes? attributes
      , ref object extraMetadata )
    {
      // An unsupported value is left as the caller passed it (null from
      // DefaultMethodImplementations). targetItem is available to overrides but unused here.
      if( this.HasCreationDateTime )
        creationDateTime = this.CreationDateTime;

      if( this.HasLastWriteDateTime )
        lastWriteDateTime = this.LastWriteDateTime;

      if( this.HasLastAccessDateTime )
        lastAccessDateTime = this.LastAccessDateTime;

      if( this.HasAttributes )
        attributes = this.Attributes;
    }

    /// <summary>
    /// Sets all usual metadata on this item, including a creation and time, a last
    /// write time, a last access time and attributes (Archive, Hidden, etc.).
    /// </summary>
    protected virtual void DoSetMetadata(
        FileSystemEventsSession session
      , FileSystemItem sourceItem
      , DateTime? creationDateTime
      , DateTime? lastWriteDateTime
      , DateTime? lastAccessDateTime
      , FileAttributes? attributes
      , object extraMetadata )
    {
      // DateTime.MinValue is what the date getters return for an item without that date, so it is
      // treated as "no value" and never written. FileSystemNotSupportedException from a target
      // lacking that date is swallowed; any other exception, including ItemIsReadOnlyException,
      // propagates.
      if( ( creationDateTime != null ) && ( creationDateTime != DateTime.MinValue ) )
      {
        try
        {
          this.CreationDateTime = creationDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
          // Do nothing when metadata is not supported.
        }
      }

      if( ( lastWriteDateTime != null ) && ( lastWriteDateTime != DateTime.MinValue ) )
      {
        try
        {
          this.LastWriteDateTime = lastWriteDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
          // Do nothing when metadata is not supported.
        }
      }

      if( ( lastAccessDateTime != null ) && ( lastAccessDateTime != DateTime.MinValue ) )
      {
        try
        {
          this.LastAccessDateTime = lastAccessDateTime.Value;
        }
        catch( FileSystemNotSupportedException )
        {
          // Do nothing when metadata is not supported.
        }
      }

      // Attributes are applied last on purpose. The three date setters refuse to run on an item
      // whose attributes include ReadOnly, so applying a ReadOnly source attribute first would
      // make every later date write throw ItemIsReadOnlyException, which is not caught here.
      if( attributes != null )
      {
        try
        {
          this.Attributes = attributes.Value;
        }
        catch( FileSystemNotSupportedException )
        {
          // Do nothing when metadata is not supported.
        }
      }
    }
    #endregion Metadata protection
    #endregion PROTECTED VIRTUAL METHODS
  }
  #endregion FileSystemItem Class ---------------------------------------------
}
