/*
 * Represents a file held in the isolated store shared through IsolatedFolder.mg_domainStore,
 * implementing the AbstractFile hooks for existence, creation, deletion, renaming, sizing and
 * opening streams. The constructor normalizes the path into a full name that always starts with
 * the directory separator, and takes the leaf name from it. The size is cached in m_size, where -1
 * means unknown, and is re-read from the store on each Size request. The item exposes no
 * attributes or timestamps: the matching Has properties report false and their value accessors
 * throw.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Files;
using Xceed.Utils.Paths;
using Xceed.Utils.Strings;
using Path = Xceed.Utils.Paths.Path;

namespace Xceed.FileSystem
{
    /// <summary>
    /// The parent folder and root are IsolatedFolder instances, and identity is decided by full
    /// name alone.
    /// </summary>
    public class IsolatedFile : AbstractFile
    {
        private string m_name = string.Empty;
        private string m_fullName = string.Empty;
        /// <summary>
        /// -1 marks a size that could not be read; DoCreate and DoDelete set it to 0.
        /// </summary>
        private long m_size = -1;

        /// <summary>
        /// Rejects null, blank, invalid-character and folder-like names; relative and rooted
        /// spellings of one path end up with the same FullName.
        /// </summary>
        public IsolatedFile(string fileName)
        {
            if(fileName == null)
                throw new ArgumentNullException("fileName");

            // remove traling whitespace
            fileName = fileName.TrimEnd(null);

            if(fileName.Length == 0)
                throw new ArgumentException("The file name is empty or contains only whitespace.", "fileName");

            if(fileName.IndexOfAny(InvalidChars) != -1)
                throw new ArgumentException("The file name contains invalid characters.", "fileName");

            // replace alt separator chars by directory separator char
            fileName = fileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // A trailing separator names a folder, not a file.
            if(fileName.EndsWith(Path.DirectorySeparatorString))
                throw new ArgumentException("The fileName is not a file", "fileName");

            //  always add the directory separator char in front of fileName
            fileName = fileName.StartsWith(Path.DirectorySeparatorString) ? fileName : Path.DirectorySeparatorString + fileName;

            m_fullName = fileName;
            m_name = StringCheck.ReplaceNull(System.IO.Path.GetFileName(fileName));

            // GetFileName gives the text after the last separator, so an empty result means there
            // is no leaf name.
            if(m_name.Length == 0)
                throw new ArgumentException("The file name represents a folder name.", "fileName");

            // A file that does not exist yet can still be constructed: the size read fails and
            // m_size stays -1.
            try
            {
                this.RefreshSize();
            }
            catch
            {
                // silent
            }
        }

        /// <summary>
        /// Re-reads the size from the store on every call rather than trusting the cached value.
        /// </summary>
        protected override long DoSize
        {
            get
            {
                if(!Exists)
                    throw new ItemDoesNotExistException(this);

                this.RefreshSize();
                return m_size;
            }
        }


        protected override string DoName
        {
            get
            {
                return m_name;
            }

            set
            {
                if(value == Name)
                    return;

                // Renames by copying: a new file with the new name is created under the parent
                // folder, this file's bytes are copied into it in 64 KB blocks, and this file is
                // deleted. The new full name is ParentFolder.FullName concatenated directly with
                // value.
                if(Exists)
                {
                    IsolatedFile file = new IsolatedFile(ParentFolder.FullName + value);
                    // Created outside the try block, so an exception here skips the cleanup below.
                    file.Create();
                    bool success = false;

                    // copy original file to the new file and delete this file
                    try
                    {
                        using(Stream readStream = OpenRead())
                        using(Stream writeStream = file.OpenWrite(true))
                        {
                            byte[] buffer = new byte[65536];

                            int bytesRead;
                            while((bytesRead = readStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                writeStream.Write(buffer, 0, bytesRead);
                            }
                        }

                        // The names change only after the original is deleted, so a failed rename
                        // leaves this object pointing at the original file.
                        Delete();
                        success = true;
                        m_fullName = file.FullName;
                        m_name = file.Name;
                    }
                    catch(Exception ex)
                    {
                        // success is still false whenever the copy or the delete failed, so the
                        // partial copy is removed; a failure while removing it is ignored.
                        if(!success)
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch
                            {
                                // silent
                            }
                        }

                        // I/O failures are wrapped in a FileSystemException naming this item;
                        // other exceptions propagate unchanged.
                        if(ex is FileSystemIOException || ex is IOException)
                            throw new FileSystemException("An I/O exception occurred while renaming the item.", this, ex);

                        throw;
                    }
                }
                else
                {
                    // With no stored file, renaming just changes the stored names.
                    m_fullName = ParentFolder.FullName + value;
                    m_name = value;
                }
            }
        }

        protected override string DoFullName
        {
            get
            {
                return this.m_fullName;
            }
        }

        /// <summary>
        /// Reports no attributes, so callers must not read DoAttributes.
        /// </summary>
        protected override bool DoHasAttributes
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Throws in both directions; callers are guarded by DoHasAttributes.
        /// </summary>
        protected override FileAttributes DoAttributes
        {
            get
            {
                throw new FileSystemInternalException("DoAttributes should never be called since DoHasAttributes returns false.");
            }
            set
            {
                throw new FileSystemInternalException("DoAttributes should never be called since DoHasAttributes returns false.");
            }
        }

        /// <summary>
        /// The three timestamps follow the same pattern: each Has property is false and its
        /// accessor throws.
        /// </summary>
        protected override bool DoHasCreationDateTime
        {
            get
            {
                return false;
            }
        }

        protected override DateTime DoCreationDateTime
        {
            get
            {
                throw new FileSystemInternalException("DoCreationDateTime should never be called since DoHasCreationDateTime returns false.");
            }
            set
            {
                throw new FileSystemInternalException("DoCreationDateTime should never be called since DoHasCreationDateTime returns false.");
            }
        }

        protected override bool DoHasLastWriteDateTime
        {
            get
            {
                return false;
            }
        }

        protected override DateTime DoLastWriteDateTime
        {
            get
            {
                throw new FileSystemInternalException("DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false.");
            }
            set
            {
                throw new FileSystemInternalException("DoLastWriteDateTime should never be called since DoHasLastWriteDateTime returns false.");
            }
        }

        protected override bool DoHasLastAccessDateTime
        {
            get
            {
                return false;
            }
        }

        protected override DateTime DoLastAccessDateTime
        {
            get
            {
                throw new FileSystemInternalException("DoHasLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false.");
            }
            set
            {
                throw new FileSystemInternalException("DoHasLastAccessDateTime should never be called since DoHasLastAccessDateTime returns false.");
            }
        }

        /// <summary>
        /// The parent's full name comes from System.IO.Path.GetDirectoryName of this FullName, with
        /// a null result passed through StringCheck.ReplaceNull; a PathTooLongException is
        /// rewrapped as FileSystemIOException.
        /// </summary>
        protected override AbstractFolder DoParentFolder
        {
            get
            {
                try
                {
                    return new IsolatedFolder(StringCheck.ReplaceNull(System.IO.Path.GetDirectoryName(this.FullName)));
                }
                catch(PathTooLongException ex)
                {
                    throw new FileSystemIOException("The parent folder's full name is too long for file : " + this.FullName, null, ex);
                }
            }
        }
        /// <summary>
        /// The root is the IsolatedFolder with an empty name.
        /// </summary>
        protected override AbstractFolder DoRootFolder
        {
            get
            {
                return new IsolatedFolder(string.Empty);
            }
        }

        /// <summary>
        /// Leading separators are trimmed before asking the store, and the file exists when
        /// GetFileNames returns at least one name; a missing directory or a store error counts as
        /// not existing.
        /// </summary>
        protected override bool DoExists
        {
            get
            {
                try
                {
                    return IsolatedFolder.mg_domainStore.GetFileNames(FullName.TrimStart(Path.DirectorySeparatorChar)).Length != 0;
                }
                catch(DirectoryNotFoundException)
                {
                    return false;
                }
                catch(IsolatedStorageException)
                {
                    return false;
                }
            }
        }


        protected override IBatchUpdateable BatchUpdateable
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Requires that the file not exist and that its parent folder exist; the stream is opened
        /// with CreateNew and closed at once, leaving an empty file of size 0.
        /// </summary>
        protected internal override void DoCreate(FileSystemEventsSession session)
        {
            if(Exists)
                throw new ItemAlreadyExistsException(this);

            if(ParentFolder.Exists == false)
                throw new FileSystemInternalException("An unexpected attempt was made to create an item in a folder that does not exist.", this);

            try
            {
                IsolatedStorageFile store = IsolatedFolder.mg_domainStore;
                new IsolatedStorageFileStream(FullName, FileMode.CreateNew, store).Close();
                m_size = 0;
            }
            catch(IsolatedStorageException ex)
            {
                throw new FileSystemException("The physical file represented by the item could not be created.", this, ex);
            }
        }

        /// <summary>
        /// Refreshing re-reads only the size, the one cached value besides the names.
        /// </summary>
        protected override void DoRefresh(FileSystemEventsSession session)
        {
            if(Exists == false)
                throw new ItemDoesNotExistException(this);

            this.RefreshSize();
        }

        /// <summary>
        /// Opens read-only with FileMode.Open; fileOptions is not passed on.
        /// </summary>
        protected override Stream DoOpenRead(FileSystemEventsSession session, FileShare share, FileOptions fileOptions)
        {
            if(Exists == false)
                throw new ItemDoesNotExistException(this);

            // only pass FileShare on to the file system
            try
            {
                IsolatedStorageFile store = IsolatedFolder.mg_domainStore;
                return new IsolatedStorageFileStream(FullName, FileMode.Open, FileAccess.Read, share, store);
            }
            catch(IsolatedStorageException ex)
            {
                throw new FileSystemIOException("The file item could not be opened for reading.", this, ex);
            }
        }

        protected override Stream DoOpenWrite(FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions)
        {
            if(Exists == false)
                throw new ItemDoesNotExistException(this);

            try
            {
                IsolatedStorageFile store = IsolatedFolder.mg_domainStore;

                // overwrite selects FileMode.Create, which truncates existing content; otherwise
                // FileMode.Append writes after it.
                if(overwrite)
                {
                    return new IsolatedStorageFileStream(FullName, FileMode.Create, FileAccess.Write, share, store);
                }
                else
                {
                    return new IsolatedStorageFileStream(FullName, FileMode.Append, FileAccess.Write, share, store);
                }
            }
            catch(IsolatedStorageException ex)
            {
                throw new FileSystemIOException("The file item could not be opened for writing.", this, ex);
            }
        }

        /// <summary>
        /// Compares FullName with ordinal, case-sensitive string equality, so names that differ
        /// only in case are different items.
        /// </summary>
        public override bool IsSameAs(FileSystemItem target)
        {
            if(target == null)
                return false;

            return target is IsolatedFile && this.FullName == target.FullName;
        }

        /// <summary>
        /// No path is treated as rooted for this item type.
        /// </summary>
        protected override bool IsPathRooted(string path)
        {
            return false;
        }

        /// <summary>
        /// DeleteFile receives the full name with its leading separator; the size is reset to 0.
        /// </summary>
        protected internal override void DoDelete(FileSystemEventsSession session)
        {
            if(Exists == false)
                throw new ItemDoesNotExistException(this);

            try
            {
                IsolatedFolder.mg_domainStore.DeleteFile(FullName);
                m_size = 0;
            }
            catch(IsolatedStorageException ex)
            {
                throw new FileSystemException("The item could not be deleted.", this, ex);
            }
        }

        /// <summary>
        /// FileShare.ReadWrite lets the length be read while other streams have the file open. Any
        /// failure, including a missing file, sets m_size to -1 and is rethrown as
        /// FileSystemIOException, which the constructor swallows.
        /// </summary>
        private void RefreshSize()
        {
            try
            {
                IsolatedStorageFile store = IsolatedFolder.mg_domainStore;

                using(IsolatedStorageFileStream stream = new IsolatedStorageFileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, store))
                {
                    m_size = stream.Length;
                }
            }
            catch(Exception ex)
            {
                m_size = -1;
                throw new FileSystemIOException("The size of the file item could not be read.", this, ex);
            }
        }
    }
}
