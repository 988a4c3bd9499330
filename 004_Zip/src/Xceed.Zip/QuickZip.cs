/*
 * Offers one-call static operations on zip files on disk: listing entries, adding files,
 * extracting files and removing entries. Each operation builds a ZipArchive over a DiskFile and
 * wraps library FileSystemExceptions in QuickZipException. The convenience overloads fill in
 * defaults and funnel into one full GetZipContents, Zip or Unzip implementation. Caller callbacks
 * are not attached to ZipEvents directly. Each call resets a thread-static QuickZipCompression and
 * stores every supplied callback with userParams under a fixed key, and private handlers look that
 * pair up when an event fires. The item list that Zip and Unzip copy is kept in a second
 * thread-static field so the item handler can set its abort flag.
 */
namespace Xceed.Zip {
    using System;
    using Xceed.FileSystem;
    using Xceed.Compression;
    using Xceed.Zip.Sfx;
    
    
    /// <summary>
    /// Holds no instance state; all per-call state lives in the two thread-static fields below,
    /// which each entry point except Remove reinitializes before working, so a nested call made
    /// from inside a callback on the same thread replaces the outer call's stored data.
    /// </summary>
    public static class QuickZip {
        
        // Per thread: the callbacks and the abort of each call stay with the thread that made it.
        [ThreadStatic]
        private static Xceed.FileSystem.MultipleItemListFolder mg_multipleItemListFolder;
        
        /// <summary>
        /// Starts null on every thread because a ThreadStatic field gets no per-thread initializer;
        /// entry points create it lazily with ?? and then clear it. Stored keys are DiskRequired,
        /// ByteProgression and ItemProgression, each mapped to an object array of callback then
        /// userParams.
        /// </summary>
        [ThreadStatic]
        private static QuickZipCompression mg_quickZipCompression;
        
        /// <summary>
        /// Arguments are copied from ByteProgressionEventArgs: the current item's full name, its
        /// processed, total and percent bytes, then the same three for all files, and finally the
        /// userParams given to Zip or Unzip.
        /// </summary>
        public delegate void ByteProgressionCallback(string currentItemName, long currentItemBytesProcessed, long currentItemTotalBytes, byte currentItemPercent, long allFilesBytesProcessed, long allFilesTotalBytes, byte allFilesPercent, object userParams);
        
        /// <summary>
        /// Return true to go on with the requested disk number, false to cancel; OnDiskRequired
        /// maps the result to DiskRequiredAction.Continue or Cancel.
        /// </summary>
        public delegate bool DiskRequiredCallback(string zipFileName, int diskNumber, object userParams);
        
        /// <summary>
        /// The abort argument arrives false on each call; setting it to true stops the running copy
        /// through AbortCurrentOperation.
        /// </summary>
        public delegate void ItemProgressionCallback(string currentItemName, long itemsProcessed, long totalItemsCount, byte totalItemsPercent, ref bool abort, object userParams);
        
        /// <summary>
        /// Lists recursively with no password; an empty password means none is supplied, whereas
        /// null is rejected by the full overload.
        /// </summary>
        public static QuickZipItem[] GetZipContents(string zipFileName, params string[] fileMasks) {
            return GetZipContents(zipFileName, string.Empty, true, fileMasks);
        }
        
        public static QuickZipItem[] GetZipContents(string zipFileName, bool recursive, params string[] fileMasks) {
            return GetZipContents(zipFileName, string.Empty, recursive, fileMasks);
        }
        
        public static QuickZipItem[] GetZipContents(string zipFileName, string decryptionPassword, bool recursive, params string[] fileMasks) {
            // Callbacks are never used when listing, but the helper is still created and its
            // stored data cleared before use.
            QuickZip.mg_quickZipCompression = (QuickZip.mg_quickZipCompression ?? new QuickZipCompression());
            QuickZip.mg_quickZipCompression.ResetUserData();
            QuickZipItem[] returnValue = null;
            try {
                if ((zipFileName == null)) {
                    throw new System.ArgumentNullException("zipFileName");
                }
                if ((decryptionPassword == null)) {
                    throw new System.ArgumentNullException("decryptionPassword");
                }
                DiskFile zipFile = new DiskFile(zipFileName);
                if (!zipFile.Exists) {
                    throw new System.ArgumentException("The zip file must exist.", "zipFileName");
                }
                // A fresh ZipEvents with no handlers is enough for reading the directory.
                ZipArchive zipArchive = new ZipArchive(new ZipEvents(), null, zipFile);
                zipArchive.DefaultDecryptionPassword = decryptionPassword;
                // ConvertToQuickZipItem only casts, so every item GetFolderContents returns must
                // already be a QuickZipItem or the listing fails with InvalidCastException.
                returnValue = Array.ConvertAll(QuickZip.mg_quickZipCompression.GetFolderContents(zipArchive, recursive, fileMasks), new Converter<Xceed.FileSystem.Quick.AbstractQuickActionItem, QuickZipItem>(ConvertToQuickZipItem));
            }
            catch (Xceed.FileSystem.FileSystemException fsEx) {
                // Only FileSystemException is wrapped; the argument exceptions thrown above
                // propagate unchanged.
                throw new QuickZipException("An error occurred while listing the contents of the zip file.", fsEx);
            }
            // Ensures callers receive a non-null array.
            if ((returnValue == null)) {
                returnValue = new QuickZipItem[0];
            }
            return returnValue;
        }
        
        /// <summary>
        /// Defaults are no password, Compatible encryption, and replace, recursive and
        /// preserve-paths all true; the call chains through the unsplit and internal overloads and
        /// reaches the full Zip with Deflated compression and no splitting.
        /// </summary>
        public static void Zip(string zipFileName, params string[] filesToZip) {
            Zip(zipFileName, string.Empty, EncryptionMethod.Compatible, true, true, true, filesToZip);
        }
        
        public static void Zip(string zipFileName, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToZip) {
            Zip(zipFileName, string.Empty, EncryptionMethod.Compatible, replaceExistingFiles, recursive, preservePaths, filesToZip);
        }
        
        /// <summary>
        /// Uses the same defaults as the shorter forms but goes straight to the compression-method
        /// overload with Deflated.
        /// </summary>
        public static void Zip(string zipFileName, string encryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, replaceExistingFiles, recursive, preservePaths, 0, SplitNameFormat.None, filesToZip);
        }
        
        /// <summary>
        /// Turns every optional feature off: splitSize 0 with SplitNameFormat.None, no SFX prefix,
        /// no callbacks and null userParams.
        /// </summary>
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, CompressionMethod compressionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, compressionMethod, replaceExistingFiles, recursive, preservePaths, 0, SplitNameFormat.None, null, null, null, null, null, filesToZip);
        }
        
        /// <summary>
        /// A positive splitSize requires a splitNameFormat other than None; the full overload
        /// enforces this.
        /// </summary>
        public static void Zip(string zipFileName, string encryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, long splitSize, SplitNameFormat splitNameFormat, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, null, null, null, null, null, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, long splitSize, SplitNameFormat splitNameFormat, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, null, null, null, null, null, filesToZip);
        }
        
        /// <summary>
        /// Supplying diskRequiredCallback is what turns on spanning in the full overload.
        /// </summary>
        public static void Zip(string zipFileName, string encryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, DiskRequiredCallback diskRequiredCallback, object userParams, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0, SplitNameFormat.None, null, diskRequiredCallback, null, null, userParams, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, DiskRequiredCallback diskRequiredCallback, object userParams, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0, SplitNameFormat.None, null, diskRequiredCallback, null, null, userParams, filesToZip);
        }
        
        /// <summary>
        /// Internal step that the shorter encryption-method overload passes through before the full
        /// overload.
        /// </summary>
        internal static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, long splitSize, SplitNameFormat splitNameFormat, DiskRequiredCallback diskRequiredCallback, object userParams, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, null, diskRequiredCallback, null, null, userParams, filesToZip);
        }
        
        /// <summary>
        /// Passes null callbacks and userParams; the full overload would refuse BZip2 or PPMd with
        /// an SFX prefix, but this route always supplies Deflated.
        /// </summary>
        public static void Zip(string zipFileName, string encryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, XceedSfxPrefix sfx, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, replaceExistingFiles, recursive, preservePaths, sfx, null, null, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, XceedSfxPrefix sfx, DiskRequiredCallback diskRequiredCallback, object userParams, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, EncryptionMethod.Compatible, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, 0, SplitNameFormat.None, sfx, diskRequiredCallback, null, null, userParams, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, long splitSize, SplitNameFormat splitNameFormat, XceedSfxPrefix sfx, DiskRequiredCallback diskRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToZip) {
            Zip(zipFileName, encryptionPassword, encryptionMethod, CompressionMethod.Deflated, replaceExistingFiles, recursive, preservePaths, splitSize, splitNameFormat, sfx, diskRequiredCallback, byteProgressionCallback, itemProgressionCallback, userParams, filesToZip);
        }
        
        public static void Zip(string zipFileName, string encryptionPassword, EncryptionMethod encryptionMethod, CompressionMethod compressionMethod, bool replaceExistingFiles, bool recursive, bool preservePaths, long splitSize, SplitNameFormat splitNameFormat, XceedSfxPrefix sfx, DiskRequiredCallback diskRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToZip) {
            // Reuses this thread's helper and drops callbacks stored by an earlier call, so a
            // stale delegate is never invoked.
            QuickZip.mg_quickZipCompression = (QuickZip.mg_quickZipCompression ?? new QuickZipCompression());
            QuickZip.mg_quickZipCompression.ResetUserData();
            ZipArchive zipArchive = null;
            ZipEvents zipEvents = null;
            try {
                if ((zipFileName == null)) {
                    throw new System.ArgumentNullException("zipFileName");
                }
                if ((encryptionPassword == null)) {
                    throw new System.ArgumentNullException("encryptionPassword");
                }
                // Rejects integers cast to EncryptionMethod that name no member.
                if (!Enum.IsDefined(typeof(EncryptionMethod), encryptionMethod)) {
                    throw new System.ArgumentException("Unknown encryption method.");
                }
                // Example: splitSize 1000000 with SplitNameFormat.None throws here, while
                // splitSize 0 passes with any format.
                if (((splitSize > 0) 
                            && (splitNameFormat == SplitNameFormat.None))) {
                    throw new System.ArgumentException("The splitNameFormat cannot be None if splitSize is greater than 0.", "splitNameFormat");
                }
                // Null is rejected, but an empty array is passed on to CreateItemListFromPaths.
                if ((filesToZip == null)) {
                    throw new System.ArgumentNullException("filesToZip");
                }
                // Create events.
                zipEvents = new ZipEvents();
                // Create DiskRequired callback if specified.
                if ((diskRequiredCallback != null)) {
                    // Subscription and stored pair go together; the handler fetches the pair by
                    // key, so it relies on this entry existing. All three callbacks share the same
                    // userParams object.
                    zipEvents.DiskRequired += new DiskRequiredEventHandler(OnDiskRequired);
                    QuickZip.mg_quickZipCompression.AddUserData("DiskRequired", new object[] {
                                diskRequiredCallback,
                                userParams});
                }
                // Create ByteProgression callback if specified.
                if ((byteProgressionCallback != null)) {
                    zipEvents.ByteProgression += new ByteProgressionEventHandler(OnByteProgression);
                    QuickZip.mg_quickZipCompression.AddUserData("ByteProgression", new object[] {
                                byteProgressionCallback,
                                userParams});
                }
                // Create ItemProgression callback if specified.
                if ((itemProgressionCallback != null)) {
                    zipEvents.ItemProgression += new ItemProgressionEventHandler(OnItemProgression);
                    QuickZip.mg_quickZipCompression.AddUserData("ItemProgression", new object[] {
                                itemProgressionCallback,
                                userParams});
                }
                DiskFile zipFile = new DiskFile(zipFileName);
                zipArchive = new ZipArchive(zipEvents, null, zipFile);
                // An existing archive spread over several disks or parts cannot be updated here; a
                // new file or a single-part archive passes.
                if ((zipArchive.DiskNumber > 1)) {
                    throw new System.NotSupportedException("QuickZip does not support updating spanned or split zip files.");
                }
                // Spanning is enabled only when a disk callback exists to answer the disk prompts.
                zipArchive.AllowSpanning = (diskRequiredCallback != null);
                zipArchive.DefaultEncryptionPassword = encryptionPassword;
                zipArchive.DefaultEncryptionMethod = encryptionMethod;
                // Fixed default strength applied to the entries added by this call.
                zipArchive.DefaultEncryptionStrength = 256;
                zipArchive.SplitNameFormat = splitNameFormat;
                zipArchive.SplitSize = splitSize;
                if ((sfx != null)) {
                    // Checked before the batch scope opens and before any file is copied.
                    if (((compressionMethod == CompressionMethod.BZip2) 
                                || (compressionMethod == CompressionMethod.PPMd))) {
                        throw new System.NotSupportedException("SFX module does not support BZip2 and PPMd compression methods");
                    }
                }
                zipArchive.DefaultCompressionMethod = compressionMethod;
                // The SFX prefix and every copy happen inside this scope, and Dispose closes it
                // even when a copy throws.
                using (new AutoBatchUpdate(zipArchive)) {
                    if ((sfx != null)) {
                        zipArchive.SfxPrefix = sfx;
                    }
                    // Excludes the zip file's own path so that zipping a folder containing the
                    // archive does not try to add the archive into itself; the same filter is
                    // passed again to CopyFilesTo.
                    NotFilter archiveOnlyFilter = new NotFilter(new FullNameFilter(zipFile.FullName));
                    // Stored in the thread-static field before copying starts so OnItemProgression
                    // can set AbortCurrentOperation on it while the copy runs.
                    mg_multipleItemListFolder = new MultipleItemListFolder(QuickZip.mg_quickZipCompression.CreateItemListFromPaths(zipArchive, true, filesToZip, recursive, archiveOnlyFilter), preservePaths);
                    // zipEvents passed here carries the disk and progress events to the private
                    // handlers.
                    mg_multipleItemListFolder.CopyFilesTo(zipEvents, null, zipArchive, recursive, replaceExistingFiles, new object[] {
                                archiveOnlyFilter});
                }
            }
            catch (FileSystemException fsEx) {
                // Only FileSystemException is wrapped; ArgumentException and NotSupportedException
                // from the checks above reach the caller as thrown.
                throw new QuickZipException("An error occurred while adding files to the zip file.", fsEx);
            }
        }
        
        /// <summary>
        /// Extracts with no password, with replace, recursive and preserve-paths all true, and with
        /// no callbacks.
        /// </summary>
        public static void Unzip(string zipFileName, string destinationFolder, params string[] filesToUnzip) {
            Unzip(zipFileName, destinationFolder, string.Empty, true, true, true, null, null, filesToUnzip);
        }
        
        public static void Unzip(string zipFileName, string destinationFolder, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToUnzip) {
            Unzip(zipFileName, destinationFolder, string.Empty, replaceExistingFiles, recursive, preservePaths, null, null, filesToUnzip);
        }
        
        public static void Unzip(string zipFileName, string destinationFolder, string decryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, params string[] filesToUnzip) {
            Unzip(zipFileName, destinationFolder, decryptionPassword, replaceExistingFiles, recursive, preservePaths, null, null, filesToUnzip);
        }
        
        public static void Unzip(string zipFileName, string destinationFolder, string decryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, DiskRequiredCallback diskRequiredCallback, object userParams, params string[] filesToUnzip) {
            Unzip(zipFileName, destinationFolder, decryptionPassword, replaceExistingFiles, recursive, preservePaths, diskRequiredCallback, null, null, userParams, filesToUnzip);
        }
        
        public static void Unzip(string zipFileName, string destinationFolder, string decryptionPassword, bool replaceExistingFiles, bool recursive, bool preservePaths, DiskRequiredCallback diskRequiredCallback, ByteProgressionCallback byteProgressionCallback, ItemProgressionCallback itemProgressionCallback, object userParams, params string[] filesToUnzip) {
            QuickZip.mg_quickZipCompression = (QuickZip.mg_quickZipCompression ?? new QuickZipCompression());
            QuickZip.mg_quickZipCompression.ResetUserData();
            try {
                if ((zipFileName == null)) {
                    throw new System.ArgumentNullException("zipFileName");
                }
                if ((decryptionPassword == null)) {
                    throw new System.ArgumentNullException("decryptionPassword");
                }
                // An empty list also raises ArgumentNullException, unlike Zip, which accepts an
                // empty list.
                if (((filesToUnzip == null) 
                            || (filesToUnzip.Length == 0))) {
                    throw new System.ArgumentNullException("filesToUnzip");
                }
                DiskFile zipFile = new DiskFile(zipFileName);
                if (!zipFile.Exists) {
                    throw new System.ArgumentException("The zip file must exist.", "zipFileName");
                }
                // Handlers are wired as in Zip, but AllowSpanning is not set here.
                ZipEvents zipEvents = new ZipEvents();
                if ((diskRequiredCallback != null)) {
                    zipEvents.DiskRequired += new DiskRequiredEventHandler(OnDiskRequired);
                    QuickZip.mg_quickZipCompression.AddUserData("DiskRequired", new object[] {
                                diskRequiredCallback,
                                userParams});
                }
                if ((byteProgressionCallback != null)) {
                    zipEvents.ByteProgression += new ByteProgressionEventHandler(OnByteProgression);
                    QuickZip.mg_quickZipCompression.AddUserData("ByteProgression", new object[] {
                                byteProgressionCallback,
                                userParams});
                }
                if ((itemProgressionCallback != null)) {
                    zipEvents.ItemProgression += new ItemProgressionEventHandler(OnItemProgression);
                    QuickZip.mg_quickZipCompression.AddUserData("ItemProgression", new object[] {
                                itemProgressionCallback,
                                userParams});
                }
                ZipArchive zipArchive = new ZipArchive(zipEvents, null, zipFile);
                // Every entry read during this call uses this one password.
                zipArchive.DefaultDecryptionPassword = decryptionPassword;
                DiskFolder destinationDir = new DiskFolder(destinationFolder);
                // Same exclusion filter as in Zip, passed to CreateItemListFromPaths with false
                // where Zip passes true.
                NotFilter archiveOnlyFilter = new NotFilter(new FullNameFilter(zipFile.FullName));
                mg_multipleItemListFolder = new MultipleItemListFolder(QuickZip.mg_quickZipCompression.CreateItemListFromPaths(zipArchive, false, filesToUnzip, recursive, archiveOnlyFilter), preservePaths);
                // Here CopyFilesTo receives the *.* mask as its filter, whereas Zip passes the
                // exclusion filter.
                mg_multipleItemListFolder.CopyFilesTo(zipEvents, null, destinationDir, recursive, replaceExistingFiles, new object[] {
                            "*.*"});
            }
            catch (FileSystemException fsEx) {
                throw new QuickZipException("An error occurred while extracting files from the zip file.", fsEx);
            }
        }
        
        /// <summary>
        /// Removes recursively by default.
        /// </summary>
        public static void Remove(string zipFileName, params string[] filesToRemove) {
            Remove(zipFileName, true, filesToRemove);
        }
        
        /// <summary>
        /// Uses neither thread-static field and takes no callbacks, so nothing has to be reset
        /// first.
        /// </summary>
        public static void Remove(string zipFileName, bool recursive, params string[] filesToRemove) {
            if ((zipFileName == null)) {
                throw new System.ArgumentNullException("zipFileName");
            }
            if (((filesToRemove == null) 
                        || (filesToRemove.Length == 0))) {
                throw new System.ArgumentNullException("filesToRemove");
            }
            DiskFile zipFile = new DiskFile(zipFileName);
            if (!zipFile.Exists) {
                throw new System.ArgumentException("The zip file must exist.", "zipFileName");
            }
            // Opened without a ZipEvents instance, so no events reach the private handlers.
            ZipArchive zipArchive = new ZipArchive(zipFile);
            if ((zipArchive.DiskNumber > 1)) {
                throw new System.NotSupportedException("QuickZip does not support removing files from a spanned or split zip file.");
            }
            // The argument and spanning checks sit outside this scope, so they throw before any
            // batch begins.
            using (new AutoBatchUpdate(zipArchive)) {
                try {
                    // Each entry is split into a folder and a file mask. For example,
                    // docs/readme.txt gives folder docs plus a separator and mask readme.txt,
                    // readme.txt alone gives the root separator as its folder, and docs/ gives an
                    // empty name that becomes * and selects every file in docs.
                    foreach (string currFile in filesToRemove) {
                        string folderName = string.Empty;
                        try {
                            folderName = System.IO.Path.GetDirectoryName(currFile);
                        }
                        catch (System.IO.PathTooLongException pathTooLongException) {
                            // Reported as a FileSystemIOException that names the whole entry, with
                            // the original exception kept as the inner one.
                            throw new FileSystemIOException(("The parent\'s full name is too long for item : " + currFile), null, pathTooLongException);
                        }
                        string fileName = System.IO.Path.GetFileName(currFile);
                        if (string.IsNullOrEmpty(folderName)) {
                            folderName = Xceed.Utils.Paths.Path.DirectorySeparatorString;
                        }
                        // A folder already ending in either separator is left alone; otherwise the
                        // primary separator is appended, so GetFolder always receives a path
                        // ending in a separator.
                        if ((!folderName.EndsWith(Xceed.Utils.Paths.Path.DirectorySeparatorString) 
                                    && !folderName.EndsWith(Xceed.Utils.Paths.Path.AltDirectorySeparatorString))) {
                            folderName += Xceed.Utils.Paths.Path.DirectorySeparatorString;
                        }
                        if (string.IsNullOrEmpty(fileName)) {
                            fileName = "*";
                        }
                        AbstractFolder folder = zipArchive.GetFolder(folderName);
                        // A missing folder ends the whole removal with ArgumentException, which
                        // the FileSystemException handler does not catch; files selected by
                        // earlier entries have already been deleted in this batch.
                        if (!folder.Exists) {
                            throw new System.ArgumentException(("The folder does not exist in the zip file: " + folderName), "filesToRemove");
                        }
                        // The recursive flag and the single mask go to GetFiles, and each matching
                        // file is deleted in turn.
                        foreach (AbstractFile file in folder.GetFiles(recursive, new object[] {
                                            fileName})) {
                            try {
                                // A file that is already gone, such as one matched by an earlier
                                // overlapping entry, is skipped rather than failing the call.
                                file.Delete();
                            }
                            catch (ItemDoesNotExistException) {
                            }
                        }
                    }
                }
                catch (FileSystemException fsEx) {
                    throw new QuickZipException("An error occurred while removing files from the zip file.", fsEx);
                }
            }
        }
        
        /// <summary>
        /// Never acts for the Deleting reason. For other reasons it asks the caller only when the
        /// proposed action is Cancel or the reason is Updating, and otherwise leaves e.Action as
        /// proposed. Example: reason Updating with Action Continue still calls back, and a false
        /// return turns the action into Cancel.
        /// </summary>
        private static void OnDiskRequired(object sender, DiskRequiredEventArgs e) {
            if ((e.Reason != DiskRequiredReason.Deleting)) {
                if (((e.Action == DiskRequiredAction.Cancel) 
                            || (e.Reason == DiskRequiredReason.Updating))) {
                    // The pair is always present, because this handler is subscribed only together
                    // with storing the DiskRequired entry.
                    object[] diskRequiredUserData = QuickZip.mg_quickZipCompression.GetUserData("DiskRequired");
                    DiskRequiredCallback diskRequiredCallback = ((DiskRequiredCallback)(diskRequiredUserData[0]));
                    object diskRequiredUserParams = diskRequiredUserData[1];
                    e.Action = (diskRequiredCallback(e.ZipFile.FullName, e.DiskNumber, diskRequiredUserParams) ? DiskRequiredAction.Continue : DiskRequiredAction.Cancel);
                }
            }
        }
        
        private static void OnByteProgression(object sender, ByteProgressionEventArgs e) {
            // Unpacks the stored pair and flattens the event's two byte-progress groups into the
            // callback's arguments.
            object[] byteProgressionUserData = QuickZip.mg_quickZipCompression.GetUserData("ByteProgression");
            ByteProgressionCallback byteProgressionCallback = ((ByteProgressionCallback)(byteProgressionUserData[0]));
            object byteProgressionUserParams = byteProgressionUserData[1];
            byteProgressionCallback(e.CurrentItem.FullName, e.CurrentFileBytes.Processed, e.CurrentFileBytes.Total, e.CurrentFileBytes.Percent, e.AllFilesBytes.Processed, e.AllFilesBytes.Total, e.AllFilesBytes.Percent, byteProgressionUserParams);
        }
        
        private static void OnItemProgression(object sender, ItemProgressionEventArgs e) {
            object[] itemProgressionUserData = QuickZip.mg_quickZipCompression.GetUserData("ItemProgression");
            ItemProgressionCallback itemProgressionCallback = ((ItemProgressionCallback)(itemProgressionUserData[0]));
            object itemProgressionUserParams = itemProgressionUserData[1];
            // Reset for every event, so abort holds only what the callback sets this time.
            bool abort = false;
            itemProgressionCallback(e.CurrentItem.FullName, e.AllItems.Processed, e.AllItems.Total, e.AllItems.Percent, ref abort, itemProgressionUserParams);
            // Written on every event, so a callback that leaves abort false clears any abort it
            // requested earlier.
            mg_multipleItemListFolder.AbortCurrentOperation = abort;
        }
        
        /// <summary>
        /// An explicit cast, so any item that is not a QuickZipItem throws InvalidCastException and
        /// ends the listing.
        /// </summary>
        private static QuickZipItem ConvertToQuickZipItem(Xceed.FileSystem.Quick.AbstractQuickActionItem item) {
            return ((QuickZipItem)(item));
        }
    }
    
    /// <summary>
    /// A listing entry for one zipped file; every property casts the base class's m_abstractFile
    /// back to ZippedFile and reads from it.
    /// </summary>
    public class QuickZipItem : Xceed.FileSystem.Quick.AbstractQuickActionItem {
        
        /// <summary>
        /// The base constructor runs before this body, so base(zippedFile) has already received the
        /// null before ArgumentNullException is thrown.
        /// </summary>
        internal QuickZipItem(ZippedFile zippedFile) : 
                base(zippedFile) {
            if ((zippedFile == null)) {
                throw new System.ArgumentNullException("zippedFile");
            }
        }
        
        public long CompressedSize {
            get {
                return ((ZippedFile)(m_abstractFile)).CompressedSize;
            }
        }
        
        /// <summary>
        /// The share of the original size saved, as a truncated percentage. Example: Size 1000 and
        /// CompressedSize 250 give (750*100)/1000 = 75, and Size 3 with CompressedSize 2 gives
        /// 100/3 = 33. The result is zero when Size is 0 or the entry did not shrink.
        /// </summary>
        public byte CompressionRatio {
            get {
                if (((this.Size == 0) 
                            || (this.CompressedSize >= this.Size))) {
                    return 0;
                }
                // checked makes an overflow in the multiplication or in the byte conversion throw
                // OverflowException instead of wrapping.
                return checked(((byte)((((this.Size - this.CompressedSize) 
                            * 100) 
                            / this.Size))));
            }
        }
        
        public int Crc32 {
            get {
                return ((ZippedFile)(m_abstractFile)).Crc32;
            }
        }
        
        public Xceed.Compression.CompressionMethod CompressionMethod {
            get {
                return ((ZippedFile)(m_abstractFile)).CompressionMethod;
            }
        }
        
        public bool Encrypted {
            get {
                return ((ZippedFile)(m_abstractFile)).Encrypted;
            }
        }
        
        public EncryptionMethod EncryptionMethod {
            get {
                return ((ZippedFile)(m_abstractFile)).EncryptionMethod;
            }
        }
        
        /// <summary>
        /// Reported as the ZippedFile stores it; entries added through Zip get 256 as their
        /// default.
        /// </summary>
        public int EncryptionStrength {
            get {
                return ((ZippedFile)(m_abstractFile)).EncryptionStrength;
            }
        }
        
        public string Comment {
            get {
                return ((ZippedFile)(m_abstractFile)).Comment;
            }
        }
    }
}
