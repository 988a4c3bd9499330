/*
 * Gives an abstract file system its folder behaviour: resolving relative paths into file and
 * folder objects, listing contents, and copying or moving folder trees. Public methods check their
 * arguments, open a FileSystemEventsSession from the caller's events and user data, and delegate
 * to protected Do* methods that derived classes implement or override. Failures go to
 * session.OnException or session.OnPathException, which choose to throw, retry or skip; thrown
 * exceptions then pass through PrepareException. Path lookup removes one leading segment at a time
 * and recurses through DoGetFolder until a final DoGetFile or DoGetFolder call. Copy and move
 * first let BuildList register source/destination pairs with the session, then hand that session
 * to ListCopyTo or ListMoveTo inside batch-update scopes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;

using Xceed.Utils.Exceptions;
using Xceed.Utils.Paths;
using Xceed.FileSystem.Threading;
using Path = Xceed.Utils.Paths.Path;


namespace Xceed.FileSystem
{
    /// <summary>
    /// Derived classes supply DoGetChildItems, DoGetFile and DoGetFolder. Everything else here is
    /// built on those plus inherited members such as Exists, ParentFolder, RootFolder,
    /// BatchUpdateable and PrepareException.
    /// </summary>
    public abstract class AbstractFolder : FileSystemItem
    {
        #region Published interface

        /// <summary>
        /// Reads the virtual DoIsRoot, which by default returns m_isRoot.
        /// </summary>
        public bool IsRoot
        {
            get
            {
                try
                {
                    return DoIsRoot;
                }
                catch (Exception ex)
                {
                    // When PrepareException returns true, the original exception is rethrown with
                    // its stack intact; otherwise the exception it left in ex, possibly a
                    // replacement, is thrown. Every public method here ends with this same
                    // pattern.
                    if (PrepareException(this, ref ex))
                        throw;

                    throw ex;
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "relativeName is validated in GetFile")]
        public AbstractFile CreateFile(string relativeName, Boolean replaceIfExists)
        {
            // Same as the full overload, with no event handlers and no user data.
            return CreateFile(FileSystemEvents.Empty, null, relativeName, replaceIfExists);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2", Justification = "relativeName is validated in GetFile")]
        public AbstractFile CreateFile(FileSystemEvents events, object userData, string relativeName, Boolean replaceIfExists)
        {
            if (events == null)
                throw new ArgumentNullException("events");

            AbstractFile newFile = GetFile(relativeName);

            try
            {
                FileSystemEventsSession session = events.CreateSession(this, userData);
                // Marks this folder as the session's current item before any event can fire for
                // the delete or create.
                session.CurrentItem = this;

                // One batch update on this folder covers both the optional delete and the create.
                // The using block ends it even when an exception leaves the block.
                using (new AutoBatchUpdate(BatchUpdateable, events, userData))
                {
                    if (newFile.Exists == true)
                    {
                        if (replaceIfExists == false)
                        {
                            // An existing file without permission to replace it is an error, not a
                            // silent reuse.
                            throw new ItemAlreadyExistsException(newFile);
                        }
                        else
                        {
                            // Deletes the existing file. If deletion fails, session.OnException
                            // decides what happens: Throw rethrows to the outer catch, Retry runs
                            // DoDelete again, and any other action abandons the whole call and
                            // returns null without creating anything.
                            bool tryAgain = false;

                            do
                            {
                                tryAgain = false;

                                try
                                {
                                    newFile.DoDelete(session);
                                }
                                catch (Exception ex)
                                {
                                    ItemExceptionAction action = session.OnException(ex);

                                    switch (action)
                                    {
                                        case ItemExceptionAction.Throw:
                                            throw;

                                        case ItemExceptionAction.Retry:
                                            tryAgain = true;
                                            break;

                                        default:
                                            tryAgain = false;
                                            return null;
                                    }
                                }
                            } while (tryAgain == true);
                        }
                    }

                    //	Using DoCreate creates an infinite recursive loop
                    //	since Create calls DoCreate.
                    newFile.Create(session.Events, session.UserData);

                    // Returns the same object that GetFile resolved, which now exists.
                    return newFile;
                }
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "relativeName is validated in GetFolder")]
        public AbstractFolder CreateFolder(string relativeName)
        {
            // Same as the full overload, with no event handlers and no user data.
            return CreateFolder(FileSystemEvents.Empty, null, relativeName);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2", Justification = "relativeName is validated in GetFolder")]
        public AbstractFolder CreateFolder(FileSystemEvents events, object userData, string relativeName)
        {
            if (events == null)
                throw new ArgumentNullException("events");

            // Resolved through GetFolder outside the try block, as in CreateFile.
            AbstractFolder newFolder = GetFolder(relativeName);

            try
            {
                FileSystemEventsSession session = events.CreateSession(this, userData);
                session.CurrentItem = this;

                //	Using DoCreate creates an infinite recursive loop
                //	since Create calls DoCreate.
                using (new AutoBatchUpdate(BatchUpdateable, events, userData))
                {
                    if (newFolder.Exists == false)
                        newFolder.Create(session.Events, session.UserData);

                    // Returns the resolved folder whether it was just created or already existed.
                    return newFolder;
                }
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public AbstractFile GetFile(string relativeName)
        {
            // Same as the full overload, with no event handlers and no user data.
            return GetFile(FileSystemEvents.Empty, null, relativeName);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public AbstractFile GetFile(FileSystemEvents events, object userData, string relativeName)
        {
            AbstractFile targetFile = null;

            if (events == null)
                throw new ArgumentNullException("events");
            if (relativeName == null)
                throw new ArgumentNullException("relativeName");

            // Keeps the name each attempt starts from. OnPathException receives it by ref, so a
            // handler can substitute a corrected name before asking for a retry.
            string baseRelativeName = relativeName;
            FileSystemEventsSession session = events.CreateSession(this, userData);

            bool tryAgain;
            do
            {
                tryAgain = false;
                // Each attempt restarts from the possibly rewritten base name.
                relativeName = baseRelativeName;

                try
                {
                    // Validation errors are thrown inside the try block so the session handler
                    // sees them like any other path error and may fix the name.
                    if (relativeName.Length == 0)
                        throw new ArgumentException("The relative name is empty or contains only whitespace.", "relativeName");

                    // Make sure the relative name is valid. The end of a relative name cannot be a
                    // folder name.
                    int firstIllegalCharIndex = relativeName.IndexOfAny(InvalidChars);
                    // The inner exception records the index of the first invalid character along
                    // with the invalid character set.
                    if (firstIllegalCharIndex != -1)
                    {
                        Exception innerException = new InvalidCharacterInPathException(relativeName, firstIllegalCharIndex, InvalidChars, this);
                        ThrowException.ThrowArgumentException("The relative name contains invalid characters.", "relativeName", innerException);
                    }
                    // A trailing separator names a folder, so it is rejected here. For example, a
                    // name ending in "docs" followed by a separator fails, while "docs" followed
                    // by a separator and then a file name resolves.
                    if (relativeName.EndsWith(FileSystemItem.FolderSeparator))
                        throw new ArgumentException("The relative name specifies a folder without a file name.", "relativeName");
                    // Only names relative to this folder are accepted. A leading separator is
                    // still redirected to the root inside GetFileFromRelativeName.
                    if (IsPathRooted(relativeName))
                        throw new ArgumentException("The relative name cannot be an absolute path.", "relativeName");

                    session.CurrentItem = this;

                    // Brackets the recursive lookup as a sub-operation. The finally block keeps
                    // Begin and End balanced when the lookup throws.
                    events.BeginSubOperation();
                    try
                    {
                        targetFile = GetFileFromRelativeName(session, relativeName);
                    }
                    finally
                    {
                        events.EndSubOperation();
                    }
                }
                catch (Exception ex)
                {
                    // The handler sees the error, the kind of item being resolved and the name,
                    // which it may rewrite for a retry.
                    ItemExceptionAction action = session.OnPathException(ex, typeof(AbstractFile), ref baseRelativeName);

                    switch (action)
                    {
                        case ItemExceptionAction.Throw:
                            if (PrepareException(this, ref ex))
                                throw;
                            throw ex;

                        case ItemExceptionAction.Retry:
                            tryAgain = true;
                            break;

                        default:
                            // Skip: the loop ends and null is returned.
                            targetFile = null;
                            break;
                    }
                }
            } while (tryAgain == true);

            return targetFile;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public AbstractFolder GetFolder(string relativeName)
        {
            // Same as the full overload, with no event handlers and no user data.
            return GetFolder(FileSystemEvents.Empty, null, relativeName);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public AbstractFolder GetFolder(FileSystemEvents events, object userData, string relativeName)
        {
            AbstractFolder targetFolder = null;

            if (events == null)
                throw new ArgumentNullException("events");
            if (relativeName == null)
                throw new ArgumentNullException("relativeName");

            string baseRelativeName = relativeName;
            FileSystemEventsSession session = events.CreateSession(this, userData);

            bool tryAgain;
            do
            {
                tryAgain = false;
                relativeName = baseRelativeName;

                try
                {
                    if (relativeName.Length == 0)
                        throw new ArgumentException("The relative name is empty or contains only whitespace.", "relativeName");

                    // Make sure the relative name is valid. The end of a relative name can be a
                    // folder name.
                    int firstIllegalCharIndex = relativeName.IndexOfAny(InvalidChars);
                    if (firstIllegalCharIndex != -1)
                    {
                        Exception innerException = new InvalidCharacterInPathException(relativeName, firstIllegalCharIndex, InvalidChars, this);
                        ThrowException.ThrowArgumentException("The relative name contains invalid characters.", "relativeName", innerException);
                    }
                    // Rooted names are rejected for folders just as for files.
                    if (IsPathRooted(relativeName))
                        throw new ArgumentException("The relative name cannot be an absolute path.", "relativeName");

                    session.CurrentItem = this;

                    events.BeginSubOperation();
                    try
                    {
                        targetFolder = GetFolderFromRelativeName(session, relativeName);
                    }
                    finally
                    {
                        events.EndSubOperation();
                    }
                }
                catch (Exception ex)
                {
                    // Reports typeof(AbstractFolder) so the handler knows a folder was being
                    // resolved.
                    ItemExceptionAction action = session.OnPathException(ex, typeof(AbstractFolder), ref baseRelativeName);

                    switch (action)
                    {
                        case ItemExceptionAction.Throw:
                            if (PrepareException(this, ref ex))
                                throw;
                            throw ex;

                        case ItemExceptionAction.Retry:
                            tryAgain = true;
                            break;

                        default:
                            targetFolder = null;
                            break;
                    }
                }
            } while (tryAgain == true);

            return targetFolder;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public AbstractFile[] GetFiles(bool recursive, params object[] filters)
        {
            // Same as the full overload, with no event handlers and no user data.
            return GetFiles(FileSystemEvents.Empty, null, recursive, filters);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public AbstractFile[] GetFiles(FileSystemEvents events, object userData, bool recursive, params object[] filters)
        {
            if (events == null)
                throw new ArgumentNullException("events");
            // The existence check runs before the try block, so this exception does not pass
            // through PrepareException.
            if (Exists == false)
                throw new ItemDoesNotExistException(this);

            // Converts the loose filter arguments into the Filter array that DoGetFiles matches
            // against.
            var fileFilters = Filter.GetFiltersFromParams(filters);

            try
            {
                var session = events.CreateSession(this, userData);
                return DoGetFiles(session, recursive, fileFilters);
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public AbstractFolder[] GetFolders(bool recursive, params object[] filters)
        {
            // Same as the full overload, with no event handlers and no user data.
            return GetFolders(FileSystemEvents.Empty, null, recursive, filters);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")]
        public AbstractFolder[] GetFolders(FileSystemEvents events, object userData, bool recursive, params object[] filters)
        {
            if (events == null)
                throw new ArgumentNullException("events");
            if (Exists == false)
                throw new ItemDoesNotExistException(this);

            var fileFilters = Filter.GetFiltersFromParams(filters);

            try
            {
                FileSystemEventsSession session = events.CreateSession(this, userData);
                return DoGetFolders(session, recursive, fileFilters);
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        public FileSystemItem[] GetItems(Boolean recursive)
        {
            // Same as the full overload, with no event handlers and no user data.
            return GetItems(FileSystemEvents.Empty, null, recursive);
        }

        /// <summary>
        /// Lists this folder's items with a retry loop around DoGetItems driven by
        /// session.OnException.
        /// </summary>
        public FileSystemItem[] GetItems(FileSystemEvents events, object userData, Boolean recursive)
        {
            if (events == null)
                throw new ArgumentNullException("events");

            try
            {
                FileSystemEventsSession session = events.CreateSession(this, userData);
                bool tryAgain = false;

                do
                {
                    tryAgain = false;

                    try
                    {
                        return DoGetItems(session, recursive);
                    }
                    catch (Exception ex)
                    {
                        ItemExceptionAction action = session.OnException(ex);

                        switch (action)
                        {
                            case ItemExceptionAction.Throw:
                                // Rethrows to the outer catch, where PrepareException applies.
                                throw;

                            case ItemExceptionAction.Retry:
                                tryAgain = true;
                                break;

                            default:
                                tryAgain = false;
                                break;
                        }
                    }
                } while (tryAgain == true);

                // Reached only when the handler asked to skip: the result is an empty array, never
                // null.
                return new FileSystemItem[0];
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        public void CopyFilesTo(AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            // Files only: includeFolders is false, so no folder entries are registered, although
            // files in subfolders are still included when recursive.
            CopyItemsTo(FileSystemEvents.Empty, null, destinationFolder, recursive, false, replaceExistingFiles, filters);
        }

        public void CopyFilesTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            CopyItemsTo(events, userData, destinationFolder, recursive, false, replaceExistingFiles, filters);
        }

        public void CopyItemsTo(AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            // Items: includeFolders is true, so matching folders are copied as well as files.
            CopyItemsTo(FileSystemEvents.Empty, null, destinationFolder, recursive, true, replaceExistingFiles, filters);
        }

        public void CopyItemsTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            CopyItemsTo(events, userData, destinationFolder, recursive, true, replaceExistingFiles, filters);
        }

        /// <summary>
        /// The source/destination list is built first. The session comes from the inherited
        /// CreateSession with the destination, rather than from events.CreateSession as in
        /// MoveItemsTo.
        /// </summary>
        protected void CopyItemsTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean includeFolders, Boolean replaceExistingFiles, params object[] filters)
        {
            if (destinationFolder == null)
                throw new ArgumentNullException("destinationFolder");
            if (events == null)
                throw new ArgumentNullException("events");

            var fileFilters = Filter.GetFiltersFromParams(filters);

            try
            {
                var session = CreateSession(events, userData, destinationFolder);

                // forward is true, so each folder is registered before its contents and its
                // destination exists before files are copied into it.
                BuildList(session, destinationFolder, true, recursive, includeFolders, fileFilters);

                // Only the destination is batched, since copying leaves the source unchanged.
                using (new AutoBatchUpdate(destinationFolder.BatchUpdateable, events, userData))
                {
                    // Nothing matched, so nothing is copied, though the batch update still begins
                    // and ends.
                    if (session.IsEmpty)
                        return;

                    ListCopyTo(session, replaceExistingFiles);
                }
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        public void MoveFilesTo(AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            // Files only, as in CopyFilesTo.
            MoveItemsTo(FileSystemEvents.Empty, null, destinationFolder, recursive, false, replaceExistingFiles, filters);
        }

        public void MoveFilesTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            MoveItemsTo(events, userData, destinationFolder, recursive, false, replaceExistingFiles, filters);
        }

        public void MoveItemsTo(AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            // Items: includeFolders is true.
            MoveItemsTo(FileSystemEvents.Empty, null, destinationFolder, recursive, true, replaceExistingFiles, filters);
        }

        public void MoveItemsTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean replaceExistingFiles, params object[] filters)
        {
            MoveItemsTo(events, userData, destinationFolder, recursive, true, replaceExistingFiles, filters);
        }

        protected void MoveItemsTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, Boolean recursive,
                                                    Boolean includeFolders, Boolean replaceExistingFiles, params object[] filters)
        {
            if (destinationFolder == null)
                throw new ArgumentNullException("destinationFolder");
            if (events == null)
                throw new ArgumentNullException("events");

            var fileFilters = Filter.GetFiltersFromParams(filters);

            try
            {
                var session = events.CreateSession(this, userData);

                // forward is false, so each folder's contents are registered before the folder
                // itself.
                BuildList(session, destinationFolder, false, recursive, includeFolders, fileFilters);

                // Both folders are batched because a move changes source and destination; the two
                // using blocks end in reverse order.
                using (new AutoBatchUpdate(BatchUpdateable, events, userData))
                using (new AutoBatchUpdate(destinationFolder.BatchUpdateable, events, userData))
                {
                    if (session.IsEmpty)
                        return;

                    ListMoveTo(session, replaceExistingFiles);
                }
            }
            catch (Exception ex)
            {
                if (PrepareException(this, ref ex))
                    throw;
                throw ex;
            }
        }

        #region Provided (virtual) methods

        /// <summary>
        /// Creates an empty file with a random GUID-based ".tmp" name in this folder. The file is
        /// created without event handlers.
        /// </summary>
        public AbstractFile CreateTempFile()
        {
            //	Loop until we successfully create a temporary file with a unique name.
            //	This should only attempted a single time.
            AbstractFile temporaryFile = GetFile(Guid.NewGuid().ToString() + ".tmp");
            // A name clash with an existing item just draws a new GUID.
            while (temporaryFile.Exists == true)
            {
                temporaryFile = GetFile(Guid.NewGuid().ToString() + ".tmp");
            }

            try
            {
                temporaryFile.Create();
                return temporaryFile;
            }
            catch (Exception ex)
            {
                // Any failure from Create is reported with this message, with the original
                // exception kept as the inner exception.
                throw new FileSystemInternalException("Generated temporary filename was not unique.", temporaryFile, ex);
            }
        }

        #endregion

        #endregion
        #region Inner entities

        /// <summary>
        /// Work item used for a folder pair. It has no stream work of its own: Setup and Complete
        /// do nothing, OpenPhysicalDestination returns null, and Process copies the folder
        /// directly.
        /// </summary>
        internal class FolderMultiThreadItem : FileSystemMultiThreadItem
        {
            public FolderMultiThreadItem(FileSystemEventsSession session, ItemPair itemPair, Boolean replaceExistingFiles)
                : base(session, itemPair, replaceExistingFiles)
            {
            }

            public override Boolean CanBeProcessed()
            {
                // Always returns false for folder items.
                return false;
            }

            public override void Setup(Stream bufferStream)
            {
            }

            public override void Process(out Exception exception)
            {
                // The cast assumes the pair's source is a folder, which holds when this item wraps
                // a folder pair.
                var currentFolder = (AbstractFolder)ItemPairInternal.current;
                var targetFolder = ItemPairInternal.target;

                // Delegates to the folder DoCopyTo below, which creates the target and copies
                // properties but not the contents.
                currentFolder.DoCopyTo(this.SessionInternal, targetFolder, this.ReplaceExistingFilesInternal);
                // Exceptions from DoCopyTo propagate by throwing; the out parameter is always null
                // on return.
                exception = null;
            }

            public override void Complete(Exception exception)
            {
            }

            public override Stream OpenPhysicalDestination()
            {
                return null;
            }
        }// FolderMultiThreadItem

        #endregion
        #region Protected entities

        /// <summary>
        /// Returns only the immediate children. DoGetItems builds recursive listings from it.
        /// </summary>
        protected abstract FileSystemItem[] DoGetChildItems(FileSystemEventsSession session);

        /// <summary>
        /// The default returns m_isRoot; derived classes may compute it instead.
        /// </summary>
        protected virtual bool DoIsRoot
        {
            get
            {
                return m_isRoot;
            }
        }

        /// <summary>
        /// Copies only the folder itself. If the destination is missing, it is created and this
        /// folder's properties are applied to it. An existing destination is left as it is, and
        /// children are not copied here.
        /// </summary>
        protected override void DoCopyTo(FileSystemEventsSession session, FileSystemItem destination, Boolean replaceExistingFiles)
        {
            if (Exists == false)
                throw new ItemDoesNotExistException(this);

            // Both steps run only for a new destination, so an existing folder keeps its own
            // properties.
            if (destination.Exists == false)
            {
                FileSystemEvents events = session.Events;

                events.BeginSubOperation();
                try
                {
                    destination.Create(events, session.UserData);
                }
                finally
                {
                    events.EndSubOperation();
                }

                // A root folder has no properties of its own to apply, and ApplyPropertiesTo refuses it.
                if (this.IsRoot)
                    return;

                // Properties are applied only after Create, since they need an existing target.
                events.BeginSubOperation();
                try
                {
                    this.ApplyPropertiesTo(session.Events, session.UserData, destination);
                }
                finally
                {
                    events.EndSubOperation();
                }
            }
        }

        /// <summary>
        /// Called by path resolution with a single remaining name, once the leading folder segments
        /// have been consumed.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "checked in parent function")]
        protected abstract AbstractFile DoGetFile(FileSystemEventsSession session, string fileName);
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3", Justification = "checked in parent function")]
        protected abstract AbstractFolder DoGetFolder(FileSystemEventsSession session, string folderName);

        #endregion
        #region Private methods

        /// <summary>
        /// Resolves a relative file name one segment at a time. The prefixes separator, "." plus
        /// separator, and ".." plus separator redirect to the root, this folder or the parent.
        /// Otherwise the first folder segment is opened with DoGetFolder and the rest is resolved
        /// there. For example, with segments a, b and c.txt, the first pass opens a with the rest
        /// "b", separator, "c.txt", the next opens b with "c.txt", and the last calls DoGetFile
        /// with "c.txt".
        /// </summary>
        private AbstractFile GetFileFromRelativeName(FileSystemEventsSession session, string relativeName)
        {
            // Normalizing alternate separators first lets every later check use the primary
            // separator only.
            relativeName = relativeName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            if (relativeName.StartsWith(FileSystemItem.FolderSeparator))
                //	The relative name represents an absolute name. Redirect.
                return RootFolder.GetFileFromRelativeName(session, relativeName.Remove(0, FileSystemItem.FolderSeparator.Length));
            else if (relativeName.StartsWith("." + Path.DirectorySeparatorString))
                //	The relative name starts with the current folder, so this is redundant
                //	information. Redirect, discarding this part of the relative name.
                return this.GetFileFromRelativeName(session, relativeName.Remove(0, ".".Length + FileSystemItem.FolderSeparator.Length));
            else if (relativeName.StartsWith(".." + Path.DirectorySeparatorString))
            {
                //	The relative name refers to a parent that may or may not exist. Redirect to folder's parent.
                if(ParentFolder == null)
                    throw new FileSystemException("GetFile was called with a relative name referring to the folder's parent (\"..\") on a folder that has no parent.", this);

                // Calling ".." on a root folder, which has no parent, is an error rather than
                // staying at the root.
                return ParentFolder.GetFileFromRelativeName(session, relativeName.Remove(0, "..".Length + FileSystemItem.FolderSeparator.Length));
            }

            //	Now we should have a true relative name, the two possibilities of which are
            //	the following:
            //	a) A filename: file found or throw ItemDoesNotExistException.
            //	b) Subfolders with an optional filename at the end: the subsequent folders
            //     or files are found on the subfolder recursively.

            string subItemName = Path.GetDirectoryNameSimple(relativeName);

            // A non-empty folder part means at least one folder segment remains before the file
            // name.
            if (subItemName.Length > 0)
            {
                // A trailing separator is added so IndexOf below always finds the end of the first
                // segment.
                subItemName = subItemName.EndsWith(FileSystemItem.FolderSeparator) ? subItemName :
                                                                            subItemName + Path.DirectorySeparatorString;

                string subFolderName = subItemName.Substring(0, subItemName.IndexOf(Path.DirectorySeparatorChar));
                string newRelativeName = relativeName.Remove(0, relativeName.IndexOf(Path.DirectorySeparatorChar) + 1);

                // Scanning of this folder is reported only when the remaining path goes down into
                // a subfolder, not when it next jumps back to the parent or root.
                if (newRelativeName.StartsWith(".." + Path.DirectorySeparatorString) == false
                  && newRelativeName.StartsWith(FileSystemItem.FolderSeparator) == false)
                {
                    session.OnScanningFolder(this);
                }

                // The remaining path is resolved relative to the subfolder just obtained.
                return (DoGetFolder(session, subFolderName)).GetFileFromRelativeName(session, newRelativeName);
            }
            else
            {
                //	No subfolder is found, and we got here. This means there is no trailing
                //	separator and the relativeName is just a filename.

                session.OnScanningFolder(this);

                // Last segment: only the file object is asked for.
                return DoGetFile(session, relativeName);
            }
        }

        /// <summary>
        /// Mirrors GetFileFromRelativeName for folders. A trailing separator is appended so the
        /// last segment is handled like the others. For example, "a", separator, "b" becomes "a",
        /// separator, "b", separator; the first pass opens a with "b" plus separator remaining; the
        /// second finds nothing after "b", trims the separator and calls DoGetFolder with "b".
        /// </summary>
        private AbstractFolder GetFolderFromRelativeName(FileSystemEventsSession session, string relativeName)
        {
            relativeName = relativeName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            if (relativeName.StartsWith(FileSystemItem.FolderSeparator))
                //	The relative name represents an absolute name. Redirect.
                return RootFolder.GetFolderFromRelativeName(session, relativeName.Remove(0, FileSystemItem.FolderSeparator.Length));
            else if (relativeName.StartsWith("." + Path.DirectorySeparatorString))
                //	The relative name starts with the current folder, so this is redundant
                //	information. Redirect, discarding this part of the relative name.
                return GetFolderFromRelativeName(session, relativeName.Remove(0, ".".Length + FileSystemItem.FolderSeparator.Length));
            else if (relativeName.StartsWith(".." + Path.DirectorySeparatorString))
            {
                //	The relative name refers to a parent that may or may not exist. Redirect to folder's parent.
                if(ParentFolder == null)
                    throw new FileSystemException("GetFolder was called with a relative name referring to the folder's parent (\"..\") on a folder that has no parent.", this);

                return ParentFolder.GetFolderFromRelativeName(session, relativeName.Remove(0, "..".Length + FileSystemItem.FolderSeparator.Length));
            }

            //	Now we should have a true relative name, the possibilities of which are the following:
            //	1. A foldername with no trailing separator: folder found or throw ItemDoesNotExistException.
            //	2. Subfolders with optional trailing separator on the last one only: the
            //     subsequent folders are found on the subfolder recursively.

            relativeName = relativeName.EndsWith(FileSystemItem.FolderSeparator) ? relativeName : relativeName +
                                                                            Path.DirectorySeparatorString;

            // Holds everything after the first segment; it is empty when only one segment is left.
            string newRelativeName = relativeName.Remove(0, relativeName.IndexOf(Path.DirectorySeparatorChar) + 1);

            if (newRelativeName.Length > 0)
            {
                string subFolderName = relativeName.Substring(0, relativeName.IndexOf(Path.DirectorySeparatorChar));

                if (newRelativeName.StartsWith(".." + Path.DirectorySeparatorString) == false
                  && newRelativeName.StartsWith(FileSystemItem.FolderSeparator) == false)
                {
                    session.OnScanningFolder(this);
                }

                return (DoGetFolder(session, subFolderName)).GetFolderFromRelativeName(session, newRelativeName);
            }
            else
            {
                // Removes the separator added above, and any extras, before asking for the folder
                // by name.
                relativeName = relativeName.TrimEnd(new char[] { Path.DirectorySeparatorChar });

                session.OnScanningFolder(this);

                return DoGetFolder(session, relativeName);
            }
        }
        #endregion
        #region Protected methods

        /// <summary>
        /// Lists one level through GetItems, so each level gets the retry and skip handling, then
        /// keeps the files that match every filter. When recursive, it descends into each subfolder
        /// unless the Recurse-scope filter check rejects it. Subfolders themselves never appear in
        /// the result, and each subfolder's files appear where that folder sits in the listing.
        /// </summary>
        protected virtual AbstractFile[] DoGetFiles(FileSystemEventsSession session, Boolean recursive, Filter[] filters)
        {
            FileSystemItem[] items = GetItems(session.Events, session.UserData, false);
            AbstractFile file;
            var result = new List<AbstractFile>();

            foreach (FileSystemItem item in items)
            {
                if ((file = item as AbstractFile) != null)
                {
                    if (Filter.IsItemMatchingAll(item, filters))
                        result.Add(file);
                    continue;
                }

                if (recursive == true)
                {
                    var subFolder = item as AbstractFolder;
                    // Only an explicit Reject stops descent, so a folder that does not match the
                    // filters can still be searched.
                    if (Filter.IsItemMatchingAll(subFolder, FilterScope.Recurse, filters) != FilterResult.Reject)
                    {
                        result.AddRange(subFolder.DoGetFiles(session, true, filters));
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Adds each child folder that matches every filter and, when recursive, follows it with
        /// its own results. The result is therefore in pre-order. Whether a folder is descended
        /// into is decided separately from whether it is listed.
        /// </summary>
        protected virtual AbstractFolder[] DoGetFolders(FileSystemEventsSession session, Boolean recursive, Filter[] filters)
        {
            FileSystemItem[] items = GetItems(session.Events, session.UserData, false);
            var foldersFromThisItem = new List<AbstractFolder>();

            foreach (FileSystemItem item in items)
            {
                var folder = item as AbstractFolder;

                if (folder != null)
                {
                    if (Filter.IsItemMatchingAll(folder, filters))
                        foldersFromThisItem.Add(folder);

                    if (recursive == true)
                    {
                        if (Filter.IsItemMatchingAll(folder, FilterScope.Recurse, filters) != FilterResult.Reject)
                            foldersFromThisItem.AddRange(folder.DoGetFolders(session, true, filters));
                    }
                }
            }

            return foldersFromThisItem.ToArray();
        }

        /// <summary>
        /// Raises OnScanningFolder for each folder visited. The recursive result lists all direct
        /// children first, then the full subtree of each child folder in order. Recursion calls
        /// DoGetItems directly, bypassing GetItems' retry handling below the first level.
        /// </summary>
        protected virtual FileSystemItem[] DoGetItems(FileSystemEventsSession session, Boolean recursive)
        {
            if (Exists == false)
                throw new ItemDoesNotExistException(this);

            session.OnScanningFolder(this);

            FileSystemItem[] childItems = DoGetChildItems(session);

            if (recursive == true)
            {
                List<FileSystemItem> totalItems = new List<FileSystemItem>();
                totalItems.AddRange(childItems);

                foreach (FileSystemItem childItem in childItems)
                {
                    if (childItem is AbstractFolder)
                        totalItems.AddRange(((AbstractFolder)childItem).DoGetItems(session, true));
                }

                return totalItems.ToArray();
            }

            return childItems;
        }

        /// <summary>
        /// Registers source/destination pairs with the session through OnNewItemToProcess. The
        /// destination of each child is resolved by name in the destination folder, and a null
        /// result from that lookup drops the child. Forward order is this folder, its files, then
        /// its subfolders; reverse order is subfolders, files, then this folder. Without recursion,
        /// matching subfolders are registered as single items when includeFolders is set, and their
        /// contents are not visited.
        /// </summary>
        protected internal override void BuildList(FileSystemEventsSession session, FileSystemItem destination, bool forward,
                                                      Boolean recursive, Boolean includeFolders, Filter[] filters)
        {
            FileSystemEvents events = session.Events;
            object userData = session.UserData;
            FileSystemItem[] childItems = GetItems(events, userData, false);
            // A null destination casts to null; destFolder is used only when destination is
            // non-null.
            AbstractFolder destFolder = (AbstractFolder)destination;

            if (forward == true)
            {
                //	The folder must come first because otherwise it never
                //	gets a chance to be created or have its destination set.
                if (includeFolders == true)
                {
                    if (Filter.IsItemMatchingAll(this, filters))
                        session.OnNewItemToProcess(this, destination);
                }

                foreach (FileSystemItem childItem in childItems)
                {
                    if (childItem is AbstractFile)
                    {
                        if (destination != null)
                        {
                            // Files recurse into their own BuildList with recursive and
                            // includeFolders off.
                            var newFile = destFolder.GetFile(events, userData, childItem.Name);

                            if (newFile != null)
                                childItem.BuildList(session, newFile, false, false, false, filters);
                        }
                        else
                        {
                            childItem.BuildList(session, null, false, false, false, filters);
                        }
                    }
                }

                foreach (FileSystemItem childItem in childItems)
                {
                    if (childItem is AbstractFolder)
                    {
                        if (recursive == true)
                        {
                            // Only an explicit Reject stops descent into a subfolder.
                            if (Filter.IsItemMatchingAll(childItem, FilterScope.Recurse, filters) != FilterResult.Reject)
                            {
                                if (destination != null)
                                {
                                    var newFolder = destFolder.GetFolder(events, userData, childItem.Name);

                                    if (newFolder != null)
                                        childItem.BuildList(session, newFolder, true, true, includeFolders, filters);
                                }
                                else
                                {
                                    childItem.BuildList(session, null, true, true, includeFolders, filters);
                                }
                            }
                        }
                        else if ((includeFolders == true) && Filter.IsItemMatchingAll(childItem, filters))
                        {
                            if (destination != null)
                            {
                                var newFolder = destFolder.GetFolder(events, userData, childItem.Name);
                                if (newFolder != null)
                                    session.OnNewItemToProcess(childItem, newFolder);
                            }
                            else
                            {
                                session.OnNewItemToProcess(childItem, null);
                            }
                        }
                    }
                }
            }
            else
            {
                // Reverse order: subfolders and their contents are registered before this folder's
                // files.
                foreach (FileSystemItem childItem in childItems)
                {
                    if (childItem is AbstractFolder)
                    {
                        if (recursive == true)
                        {
                            if (Filter.IsItemMatchingAll(childItem, FilterScope.Recurse, filters) == FilterResult.Reject)
                                continue;

                            if (destination != null)
                            {
                                var newFolder = destFolder.GetFolder(events, userData, childItem.Name);

                                if (newFolder != null)
                                    childItem.BuildList(session, newFolder, false, true, includeFolders, filters);
                            }
                            else
                            {
                                childItem.BuildList(session, null, false, true, includeFolders, filters);
                            }
                        }
                        else if (includeFolders == true && Filter.IsItemMatchingAll(childItem, filters))
                        {
                            if (destination != null)
                            {
                                var newFolder = destFolder.GetFolder(events, userData, childItem.Name);
                                if (newFolder != null)
                                    session.OnNewItemToProcess(childItem, newFolder);
                            }
                            else
                            {
                                session.OnNewItemToProcess(childItem, null);
                            }
                        }
                    }
                }

                foreach (FileSystemItem childItem in childItems)
                {
                    if (childItem is AbstractFile)
                    {
                        if (destination != null)
                        {
                            var newFile = destFolder.GetFile(events, userData, childItem.Name);

                            if (newFile != null)
                                childItem.BuildList(session, newFile, false, false, false, filters);
                        }
                        else
                        {
                            childItem.BuildList(session, null, false, false, false, filters);
                        }
                    }
                }

                // In reverse order, this folder is registered after everything beneath it.
                if (includeFolders == true)
                {
                    if (Filter.IsItemMatchingAll(this, filters))
                        session.OnNewItemToProcess(this, destination);
                }
            }
        }

        #endregion
        #region Fields

        /// <summary>
        /// Backs the default DoIsRoot. Nothing in this class assigns it; derived classes set it.
        /// </summary>
        protected Boolean m_isRoot;

        #endregion
    }// AbstractFolder
}// Xceed.FileSystem
