/*
 * Gives files in the file system abstraction their stream opening, create, copy and move
 * operations. Each public overload fills in defaults and calls one full overload, which creates an
 * events session, calls a protected Do member that a subclass implements, and passes any exception
 * through FileSystemItem.PrepareException. A file copy is split into setup, loop and complete
 * steps that must run in that order. DoCopyTo runs all three on one thread. FileMultiThreadItem
 * keeps their outputs in fields so the same steps can be called one by one.
 */
using System;
using System.IO;
using Xceed.FileSystem.Threading;

namespace Xceed.FileSystem
{
  public abstract class AbstractFile : FileSystemItem
  {
     /// <summary>
     /// Hold the same share values that the shorter OpenRead overloads and the shorter OpenWrite
     /// and CreateWrite overloads pass.
     /// </summary>
     public const FileShare DefaultReadFileShare = FileShare.Read;
     public const FileShare DefaultWriteFileShare = FileShare.None;

    /// <summary>
    /// Reads DoSize and passes any exception through the same PrepareException handling as the
    /// stream and copy methods.
    /// </summary>
    public long Size
    {
      get
      {
        try
        {
          return this.DoSize;
        }
        catch( Exception ex )
        {
          // When PrepareException returns true the original exception is rethrown as is. Otherwise
          // ex, which the call may have replaced through the ref parameter, is thrown instead.
          if( FileSystemItem.PrepareException( this, ref ex ) )
            throw;

          throw ex;
        }
      }
    }

    /// <summary>
    /// Each subclass gives its own way of reading the size in bytes.
    /// </summary>
    protected abstract long DoSize
    {
      get;
    }

    #region Default buffer size

    /// <summary>
    /// This is static, so one value is shared by every file. The default GetStreamBufferSize
    /// returns it, so a change affects copies whose buffer is sized after it. Zero and negative
    /// values are rejected.
    /// </summary>
    public static int DefaultStreamBufferSize
    {
      get
      {
        return AbstractFile.mg_defaultStreamBufferSize;
      }

      set
      {
        if( value <= 0 )
          throw new ArgumentException( "Buffer size value cannot be <= 0" );

        AbstractFile.mg_defaultStreamBufferSize = value;
      }
    }

    /// <summary>
    /// 65536 bytes, which is 64 KB per copy buffer.
    /// </summary>
    private static int mg_defaultStreamBufferSize = 65536;

    #endregion

    #region Stream opening

    /// <summary>
    /// The shorter read overloads use FileSystemEvents.Empty, null user data, FileShare.Read and
    /// FileOptions.None for any argument they leave out.
    /// </summary>
    public Stream OpenRead()
    {
      return ( this.OpenRead( FileSystemEvents.Empty, null, FileShare.Read ) );
    }

    public Stream OpenRead( FileShare share )
    {
      return ( this.OpenRead( FileSystemEvents.Empty, null, share ) );
    }

    public Stream OpenRead(
      FileSystemEvents events,
      Object userData )
    {
      return ( this.OpenRead( events, userData, FileShare.Read ) );
    }

    public Stream OpenRead(
      FileSystemEvents events,
      Object userData,
      FileShare share )
    {
      return ( this.OpenRead( events, userData, share, FileOptions.None ) );
    }

    
    /// <summary>
    /// Creates a new session for each call and sets this file as its current item before DoOpenRead
    /// opens the stream.
    /// </summary>
    public Stream OpenRead(
      FileSystemEvents events,
      Object userData,
      FileShare share,
      FileOptions fileOptions )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );
        
        session.CurrentItem = this;

        return ( this.DoOpenRead( session, share, fileOptions ) );
      }
      catch( Exception ex )
      {
        if( FileSystemItem.PrepareException( this, ref ex ) )
          throw;

        throw ex;
      }
    }

    /// <summary>
    /// Subclasses open the actual read stream here. The session is already bound to this file.
    /// </summary>
    protected abstract Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions );

    /// <summary>
    /// The shorter write overloads default to FileShare.None, no source hint,
    /// openPhysicalStreamOnly false and no output stream.
    /// </summary>
    public Stream OpenWrite( bool overwrite )
    {
      return ( this.OpenWrite( FileSystemEvents.Empty, null, overwrite, FileShare.None ) );
    }

    public Stream OpenWrite( bool overwrite, FileShare share )
    {
      return ( this.OpenWrite( FileSystemEvents.Empty, null, overwrite, share ) );
    }

    public Stream OpenWrite(
      FileSystemEvents events,
      Object userData,
      bool overwrite )
    {
      return ( this.OpenWrite( events, userData, overwrite, FileShare.None ) );
    }

    public Stream OpenWrite(
      FileSystemEvents events,
      Object userData,
      bool overwrite,
      FileShare share )
    {
      return ( this.OpenWrite( events, userData, overwrite, share, FileOptions.None ) );
    }

    public Stream OpenWrite(
      FileSystemEvents events,
      object userData,
      bool overwrite,
      FileShare share,
      FileOptions fileOptions )
    {
      return ( this.OpenWrite( events, userData, overwrite, null, share, fileOptions ) );
    }

    public Stream OpenWrite(
      FileSystemEvents events,
      object userData,
      bool overwrite,
      AbstractFile sourceFileHint,
      FileShare share,
      FileOptions fileOptions )
    {
      return ( this.OpenWrite( events, userData, overwrite, sourceFileHint, share, fileOptions, false, null ) );
    }

    /// <summary>
    /// Only files that implement IFileOperationSourceHint receive the source hint,
    /// openPhysicalStreamOnly and outputStream. For other files these three arguments are dropped
    /// and DoOpenWrite gets only the session, overwrite, share and options.
    /// </summary>
    public Stream OpenWrite(
      FileSystemEvents events,
      object userData,
      bool overwrite,
      AbstractFile sourceFileHint,
      FileShare share,
      FileOptions fileOptions,
      bool openPhysicalStreamOnly,
      Stream outputStream )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        session.CurrentItem = this;

        IFileOperationSourceHint op = this as IFileOperationSourceHint;

        if( op == null )
          return ( this.DoOpenWrite( session, overwrite, share, fileOptions ) );
        else
          return ( op.DoOpenWrite( session, overwrite, sourceFileHint, share, fileOptions, openPhysicalStreamOnly, outputStream ) );
      }
      catch( Exception ex )
      {
        if( FileSystemItem.PrepareException( this, ref ex ) )
          throw;

        throw ex;
      }
    }

    /// <summary>
    /// Subclasses open a write stream on a file that already exists. Whether existing content may
    /// be replaced is decided by overwrite.
    /// </summary>
    protected abstract Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions );

    /// <summary>
    /// The shorter create overloads default to FileShare.None and FileOptions.None and pass no
    /// hint.
    /// </summary>
    public Stream CreateWrite()
    {
      return ( this.CreateWrite( FileSystemEvents.Empty, null, FileShare.None ) );
    }

    public Stream CreateWrite( FileShare share )
    {
      return ( this.CreateWrite( FileSystemEvents.Empty, null, share ) );
    }

    public Stream CreateWrite(
      FileSystemEvents events,
      Object userData )
    {
      return ( this.CreateWrite( events, userData, FileShare.None ) );
    }
    
    public Stream CreateWrite(
      FileSystemEvents events,
      Object userData,
      FileShare share )
    {
      return ( this.CreateWrite( events, userData, share, FileOptions.None ) );
    }

    public Stream CreateWrite(
      FileSystemEvents events,
      Object userData,
      FileShare share,
      FileOptions fileOptions )
    {
      return ( this.CreateWrite( events, userData, null, share, fileOptions ) );
    }

    public Stream CreateWrite(
      FileSystemEvents events,
      Object userData,
      AbstractFile sourceFileHint,
      FileShare share,
      FileOptions fileOptions )
    {
      return ( this.CreateWrite( events, userData, sourceFileHint, share, fileOptions, false, null ) );
    }

    /// <summary>
    /// Unlike OpenWrite, this method wraps the work in a batch update, creates a missing parent
    /// folder, and reports the item through the session's events before the stream is opened.
    /// </summary>
    public Stream CreateWrite(
      FileSystemEvents events,
      Object userData,
      AbstractFile sourceFileHint,
      FileShare share,
      FileOptions fileOptions,
      bool openPhysicalStreamOnly,
      Stream outputStream )
    {
      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // Notify the beginning of the operation.
        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          // Creating the parent if necessary.
          session.OnNewItemToProcess( null, null );
          // The parent is created through BuildAndListCreate with this same session, so the folder
          // creation is reported to the same events and user data.
          AbstractFolder parentFolder = this.ParentFolder;

          if( !parentFolder.Exists )
            parentFolder.BuildAndListCreate( session );

          // Notify that we are about to create the item.
          session.OnProcessingNewItem( this, null, false );

          try
          {
            IFileOperationSourceHint op = this as IFileOperationSourceHint;

            if( op == null )
              return ( this.DoCreateWrite( session, share, fileOptions ) );
            else
              return ( op.DoCreateWrite( session, sourceFileHint, share, fileOptions, openPhysicalStreamOnly, outputStream ) );
          }
          finally
          {
            // Runs whether or not the create succeeded. On success it runs after the stream is
            // obtained and before it is handed back to the caller.
            session.OnCompletion();
          }
        }
      }
      catch( Exception ex )
      {
        if( FileSystemItem.PrepareException( this, ref ex ) )
          throw;

        throw ex;
      }
    }

    #endregion Stream opening

    #region Copy/Move

    /// <summary>
    /// Copies with no event handlers and no user data.
    /// </summary>
    public FileSystemItem CopyTo( AbstractFile destinationFile, bool replaceIfExists )
    {
      return ( this.CopyTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists ) );
    }

    public FileSystemItem CopyTo(
      FileSystemEvents events,
      Object userData,
      AbstractFile destinationFile,
      bool replaceIfExists )
    {
      if( destinationFile == null )
        throw new ArgumentNullException( "destinationFile" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      // The session is created before the try block, so an exception from CreateSession does not
      // go through PrepareException.
      FileSystemEventsSession session = events.CreateSession( this, userData );

      try
      {
        // A copy batches updates only on the destination's side.
        using( AutoBatchUpdate autoBatchUpdate = new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
        {
          session.OnNewItemToProcess( this, destinationFile );

          // ListCopyTo processes the single item queued just above with this session and returns
          // the resulting item.
          return ( this.ListCopyTo( session, replaceIfExists ) );
        }
      }
      catch( Exception ex )
      {
        if( FileSystemItem.PrepareException( this, ref ex ) )
          throw;

        throw ex;
      }
    }

    /// <summary>
    /// Moves with no event handlers and no user data.
    /// </summary>
    public FileSystemItem MoveTo( AbstractFile destinationFile, bool replaceIfExists )
    {
      return ( this.MoveTo( FileSystemEvents.Empty, null, destinationFile, replaceIfExists ) );
    }

    public FileSystemItem MoveTo(
      FileSystemEvents events,
      Object userData,
      AbstractFile destinationFile,
      bool replaceIfExists )
    {
      if( destinationFile == null )
        throw new ArgumentNullException( "destinationFile" );

      if( events == null )
        throw new ArgumentNullException( "events" );

      try
      {
        FileSystemEventsSession session = events.CreateSession( this, userData );

        // A move batches both sides. The destination batch is nested inside, so it is disposed
        // first.
        using( AutoBatchUpdate sourceBatchUpdate = new AutoBatchUpdate( this.BatchUpdateable, events, userData ) )
        {
          using( AutoBatchUpdate destinationBatchUpdate = new AutoBatchUpdate( destinationFile.BatchUpdateable, events, userData ) )
          {
            session.OnNewItemToProcess( this, destinationFile );

            return ( this.ListMoveTo( session, replaceIfExists ) );
          }
        }
      }
      catch( Exception ex )
      {
        if( FileSystemItem.PrepareException( this, ref ex ) )
          throw;

        throw ex;
      }
    }

    #endregion Copy/Move

    #region Setup/Loop/Complete

    /// <summary>
    /// Runs the three copy steps on one thread. Because the loop is told to throw, exception is
    /// still null whenever it returns normally, so the final call always passes success true.
    /// </summary>
    protected override void DoCopyTo(
      FileSystemEventsSession session,
      FileSystemItem destination,
      bool replaceExistingFiles )
    {
      Stream sourceStream;
      AbstractFile destinationFile;
      Stream destinationStream;
      bool created;
      byte[] buffer;
      int bufferOffset;
      int bufferSize;

      this.DoCopyToSetup( session, destination, replaceExistingFiles, null, out sourceStream, out destinationFile, out destinationStream, out created, out buffer, out bufferOffset, out bufferSize );

      Exception exception;
      try
      {
        this.DoCopyToLoop( session, destination, replaceExistingFiles, sourceStream, destinationFile, destinationStream, created, buffer, bufferOffset, bufferSize, true, out exception );
      }
      catch
      {
        // Close the streams and remove a destination that was created, as on any failed copy.
        this.DoCopyToComplete( session, destination, replaceExistingFiles, sourceStream, destinationFile, destinationStream, created, false, null );
        // Complete was called with success false and no exception, so it only cleans up and
        // returns. The original loop exception is then rethrown here.
        throw;
      }
      // Closes both streams and applies this file's properties to the destination.
      this.DoCopyToComplete( session, destination, replaceExistingFiles, sourceStream, destinationFile, destinationStream, created, ( exception == null ), exception );
    }

    /// <exception cref="ItemAlreadyExistsException">If the destination item already exists and replaceExistingFiles is false.</exception>
    /// <exception cref="ItemIsReadOnlyException">If the destination item exists and is read-only.</exception>
    public void DoCopyToSetup( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles, Stream outputStream, out Stream sourceStream,
    out AbstractFile destinationFile, out Stream destinationStream, out bool created, out byte[] buffer, out int bufferOffset, out int bufferSize )
    {
      // The cast throws if the destination is not a file. Callers such as BuildList turn a folder
      // destination into a file inside it first.
      destinationFile = ( AbstractFile ) destination;
      bool sourceExists;
      bool destinationExists;
      // Throws if the source is missing, is the same item as the destination, or the destination
      // exists and is read-only or may not be replaced. destinationExists then picks between
      // OpenWrite and CreateWrite below.
      ValidateDoCopyToContext( destinationFile, replaceExistingFiles, false, out sourceExists, out destinationExists );

      // Notify of any redirected operations.
      session.Events.BeginSubOperation();

      try
      {
        // Properties are taken from the source before any data is copied. They are applied again
        // from the source in DoCopyToComplete once the data is written.
        destinationFile.ApplyPropertiesFrom( session.Events, session.UserData, this );
      }
      finally
      {
        // Notify of any redirected operations.
        session.Events.EndSubOperation();
      }



      // These are set before the try so that the catch block can see which streams were opened and
      // whether a file was created.
      created = false;
      sourceStream = null;
      destinationStream = null;
      FileShare share;

      try
      {
        share = this.GetAutomaticReadFileShare();
        // SequentialScan tells the source that it will be read once from start to end.
        sourceStream = this.OpenRead( session.Events, session.UserData, share, FileOptions.SequentialScan );
        destinationStream = null;

        session.Events.BeginSubOperation();

        try
        {
          share = destinationFile.GetAutomaticWriteFileShare();

          // An existing destination is opened with replaceExistingFiles as its overwrite flag. A
          // missing one is created. In both cases the source is passed as the hint and
          // outputStream is passed through.
          if( destinationExists )
            destinationStream = destinationFile.OpenWrite( session.Events, session.UserData, replaceExistingFiles, this, share, FileOptions.None, false, outputStream );
          else
          {
            destinationStream = destinationFile.CreateWrite( session.Events, session.UserData, this, share, FileOptions.None, false, outputStream );
            // This is set only after CreateWrite returns. If creation throws, created stays false
            // and the catch block does not delete anything.
            created = true;
          }
        }
        finally
        {
          session.Events.EndSubOperation();
        }

        bufferOffset = 0;

        // Adding the AbstractFile as destination. 
        bufferSize = destinationFile.GetStreamBufferSize( session, sourceStream, destinationStream, destinationFile );
        // The buffer size is chosen by the destination's override. With the default it is a 65536
        // byte array, and every read starts at offset 0.
        buffer = new byte[ bufferSize ];
      }
      catch
      {
        // Undoes a partial setup: closes whichever streams were opened and deletes a destination
        // that this call created.
        if( sourceStream != null )
        {
          sourceStream.Close();
          sourceStream = null;
        }
        if( destinationStream != null )
        {
          destinationStream.Close();
          destinationStream = null;
        }
        // In case of exception and the file did not exist prior to the operation, it needs to be deleted.
        if( created )
        {
          try
          {
            destinationFile.Delete();
          }
          catch( Exception )
          {
            // If we cannot remove the file, we simply cannot, there is no way to propagate this exception.
          }
        }

        // The out parameters are not all assigned on this path, which C# permits because the
        // method ends by throwing.
        throw;
      }
    }

    /// <summary>
    /// Copies in chunks of up to bufferSize bytes until Read returns 0. Progress is reported one
    /// chunk behind.
    /// </summary>
    public void DoCopyToLoop( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles, Stream sourceStream,
    AbstractFile destinationFile, Stream destinationStream, bool created, byte[] buffer, int bufferOffset, int bufferSize, bool throwException, out Exception exception )
    {
      exception = null;

      //we need to store previous byte read value
      //and sent it at the next loop, or after the last one,
      //because we don't want to call OnByteProcessed notification
      //when the stream is empty
      Int32 previousByteRead = 0;

      try
      {
        Int32 byteRead;

        // Example: a 150000 byte source with a 65536 byte buffer reads 65536, 65536, 18928 and
        // then 0. The first two reports come at the start of the next pass, and the 18928 is
        // reported after the loop. An empty source reports nothing.
        while( ( byteRead = sourceStream.Read( buffer, bufferOffset, bufferSize ) ) > 0 )
        {
          if( previousByteRead > 0 )
            session.OnBytesProcessed( previousByteRead );

          previousByteRead = byteRead;

          destinationStream.Write( buffer, bufferOffset, byteRead );
        }

        if( previousByteRead > 0 )
          session.OnBytesProcessed( previousByteRead );
      }
      catch( System.IO.IOException ex )
      {
        // I/O errors are wrapped with this file as the item. When throwException is false the
        // exception is only stored and the method returns, which is how Process in
        // FileMultiThreadItem uses it.
        exception = new FileSystemIOException( "An I/O exception occurred while copying the data from the item to its destination.", this, ex );

        if( throwException )
          throw exception;
      }
      catch( Exception ex )
      {
        exception = ex;

        if( throwException )
          throw;
      }
    }

    /// <summary>
    /// Closes both streams and deletes a destination created by this copy if the copy failed. It
    /// then either throws the given exception wrapped, returns quietly on failure without one, or
    /// applies this file's properties to the destination.
    /// </summary>
    public void DoCopyToComplete( FileSystemEventsSession session, FileSystemItem destination, bool replaceExistingFiles, Stream sourceStream,
    AbstractFile destinationFile, Stream destinationStream, bool created, bool success, Exception exception )
    {
      // Close will also call Dispose.
      if( sourceStream != null )
      {
        sourceStream.Close();
        // Setting the parameter to null changes only this method's copy. The caller's variable or
        // field still refers to the closed stream.
        sourceStream = null;
      }

      if( destinationStream != null )
      {
        destinationStream.Close();
        destinationStream = null;
      }

      // In case of an exception, restore the destination state.
      if( !success )
      {
        if( created )
        {
          try
          {
            destinationFile.Delete();
          }
          catch( Exception )
          {
            // If we cannot remove the file, we simply cannot, there is no way to propagate this exception.
          }
        }
      }

      // Any stored exception is wrapped again, including a FileSystemIOException already created
      // by the loop. When called from DoCopyTo, exception is always null here.
      if( exception != null )
        throw new FileSystemIOException( "An exception was thrown in a background thread. See the InnerException(s) for details", this, exception );

      // This is reached from DoCopyTo's catch block with no exception. Returning lets that caller
      // rethrow the original exception.
      if( !success )
        return;

      session.Events.BeginSubOperation();

      try
      {
        // Properties are applied only after the data is written and both streams are closed.
        this.ApplyPropertiesTo( session.Events, session.UserData, destinationFile );
      }
      finally
      {
        session.Events.EndSubOperation();
      }

    }

    #endregion Setup/Loop/Complete
    #region Virtual methods

    /// <summary>
    /// By default, rejects an existing file, creates an empty one with DoCreate, then opens it with
    /// overwrite true, all inside one sub-operation.
    /// </summary>
    protected virtual Stream DoCreateWrite( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
    {
      if( this.Exists )
        throw new ItemAlreadyExistsException( this );

      session.Events.BeginSubOperation();

      try
      {
        this.DoCreate( session );

        return ( this.DoOpenWrite( session, true, share, fileOptions ) );
      }
      finally
      {
        session.Events.EndSubOperation();
      }
    }

    /// <summary>
    /// Adds this file to the session's list only when every filter matches it.
    /// </summary>
    protected internal override void BuildList( FileSystemEventsSession session, FileSystemItem destination, bool forward, bool recursive, bool includeFolders, Filter[] filters )
    {
      // If the destination is a folder build a file item.
      if( destination is AbstractFolder )
        destination = ( ( AbstractFolder ) destination ).GetFile( this.Name );

      // Filtering information
      if( Filter.IsItemMatchingAll( this, filters ) )
        session.OnNewItemToProcess( this, destination );
    }

    #endregion Virtual methods

    #region Virtual methods signatures

    /// <summary>
    /// Called on the destination file. Subclasses can size the copy buffer from the streams
    /// involved.
    /// </summary>
    protected virtual int GetStreamBufferSize( FileSystemEventsSession session, Stream sourceStream, Stream destinationStream, FileSystemItem destinationFile )
    {
      return ( AbstractFile.DefaultStreamBufferSize );
    }

    /// <summary>
    /// Share mode used for the source stream during a copy.
    /// </summary>
    protected virtual FileShare GetAutomaticReadFileShare()
    {
      return FileShare.Read;
    }

    /// <summary>
    /// Share mode used for the destination stream during a copy. FileShare.None means no other
    /// opener is allowed while it is written.
    /// </summary>
    protected virtual FileShare GetAutomaticWriteFileShare()
    {
      return ( FileShare.None );
    }

    #endregion Virtual methods signatures

    #region Checking context / validatation methods

    /// <summary>
    /// The instance form lets a source type replace the checks. By default it calls the static form
    /// with this file as the source.
    /// </summary>
    protected virtual void ValidateDoCopyToContext( AbstractFile destinationFile, bool replaceExistingFiles, bool allowAppend,
    out bool exists, out bool destinationExists )
    {
      AbstractFile.ValidateDoCopyToContext( this, destinationFile, replaceExistingFiles, allowAppend, out exists, out destinationExists );
    }

    /// <summary>
    /// Checks run when this file is the target. allowAppend is always false here.
    /// </summary>
    protected virtual void ValidateDoCopyToContextAsDestination( FileSystemItem source, bool sourceExists, bool replaceExistingFiles,
    out bool destinationExists )
    {
      AbstractFile.ValidateDoCopyToContextAsDestination( source, sourceExists, this, replaceExistingFiles, false, out destinationExists );
    }

    protected static void ValidateDoCopyToContext( FileSystemItem source, AbstractFile destinationFile, bool replaceExistingFiles, bool allowAppend,
    out bool exists, out bool destinationExists )
    {
      // Check if the source file exists.
      if( !( exists = source.Exists ) )
        throw new ItemDoesNotExistException( source );

      // Runs only after the source is known to exist. A copy onto itself is refused before the
      // destination is looked at.
      if( source.IsSameAs( destinationFile ) )
        throw new FileSystemNotSupportedException( "Cannot copy a file onto itself.", source );

      // Check if the destination file is suitable for the copy.
      destinationFile.ValidateDoCopyToContextAsDestination( source, exists, replaceExistingFiles, out destinationExists );
    }

    /// <summary>
    /// A destination that does not exist always passes, with destinationExists set to false.
    /// </summary>
    protected static void ValidateDoCopyToContextAsDestination( FileSystemItem source, bool sourceExists,
    AbstractFile destinationFile, bool replaceExistingFiles, bool allowAppend, out bool destinationExists )
    {
      // Check the destination.
      if( destinationExists = destinationFile.Exists )
      {
        // Example: an existing destination with replaceExistingFiles false and allowAppend false
        // throws here. With either flag true it goes on to the read-only check, which is applied
        // regardless of the flags.
        if( !replaceExistingFiles && !allowAppend )
          throw new ItemAlreadyExistsException( destinationFile );

        if( ( destinationFile.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
          throw new ItemIsReadOnlyException( destinationFile );
      }
    }

    #endregion Cheking context validatation methods

    #region Nested classes

    /// <summary>
    /// Keeps one file copy's state across separate Setup, Process and Complete calls. Setup must
    /// run first, because the other calls use the streams and destination it stores.
    /// </summary>
    internal class FileMultiThreadItem : FileSystemMultiThreadItem
    {
      public FileMultiThreadItem( FileSystemEventsSession session, ItemPair itemPair, bool replaceExistingFiles ) : base( session, itemPair, replaceExistingFiles )
      {
        // The current item of the pair must be a file, or the cast throws.
        this.m_sourceFile = ( AbstractFile ) itemPair.current;
        this.m_destination = itemPair.target;
      }

      #region FileMultiThreadItem Members

      public override bool CanBeProcessed()
      {
        return true;
      }

      /// <summary>
      /// Stores the setup outputs directly in the fields. bufferStream is passed as the output
      /// stream that reaches OpenWrite or CreateWrite.
      /// </summary>
      public override void Setup( Stream bufferStream )
      {
        this.m_sourceFile.DoCopyToSetup( this.SessionInternal, this.m_destination, this.ReplaceExistingFilesInternal, bufferStream, out this.m_sourceStream, out this.m_destinationFile, out this.m_destinationStream, out this.m_created,
          out this.m_buffer, out this.m_bufferOffset, out this.m_bufferSize );
      }

      /// <summary>
      /// Runs the loop without throwing, so failures come back through exception. On success the
      /// destination stream is closed and its field cleared so Complete does not close it again. On
      /// failure it stays open for Complete to close.
      /// </summary>
      public override void Process( out Exception exception )
      {
        this.m_sourceFile.DoCopyToLoop( this.SessionInternal, this.m_destination, this.ReplaceExistingFilesInternal, this.m_sourceStream,
          this.m_destinationFile, this.m_destinationStream, this.m_created, this.m_buffer, this.m_bufferOffset, this.m_bufferSize, false, out exception );

        if( exception == null )
        {
          this.m_destinationStream.Close();
          this.m_destinationStream = null;
        }
      }

      /// <summary>
      /// A null exception means success. A non-null one causes a created destination to be deleted
      /// and a wrapped exception to be thrown.
      /// </summary>
      public override void Complete( Exception exception )
      {
        this.m_sourceFile.DoCopyToComplete( this.SessionInternal, this.m_destination, this.ReplaceExistingFilesInternal, this.m_sourceStream,
          this.m_destinationFile, this.m_destinationStream, this.m_created, exception == null, exception );
      }

      /// <summary>
      /// Opens the destination with openPhysicalStreamOnly true and no output stream, inside a
      /// sub-operation. m_destinationFile must already have been set by Setup.
      /// </summary>
      public override Stream OpenPhysicalDestination()
      {
        this.SessionInternal.Events.BeginSubOperation();

        try
        {
          FileShare share = this.m_destinationFile.GetAutomaticWriteFileShare();

          if( this.m_destinationFile.Exists )
            return this.m_destinationFile.OpenWrite( this.SessionInternal.Events, this.SessionInternal.UserData, this.ReplaceExistingFilesInternal, this.m_sourceFile, share, FileOptions.None, true, null );
          else
          {
            Stream destinationStream = this.m_destinationFile.CreateWrite( this.SessionInternal.Events, this.SessionInternal.UserData, this.m_sourceFile, share, FileOptions.None, true, null );
            // Marks the file as created so that a failure reported to Complete deletes it.
            this.m_created = true;
            return destinationStream;
          }
        }
        finally
        {
          this.SessionInternal.Events.EndSubOperation();
        }
      }

      #endregion FileMultiThreadItem Members

      #region Private fields

      /// <summary>
      /// The source file and the target item taken from the item pair when this object is built.
      /// </summary>
      private AbstractFile m_sourceFile;
      private FileSystemItem m_destination;

      // Used in Copy/Move operations in which file format worker are involved.

      private Stream m_sourceStream;
      /// <summary>
      /// These are filled by Setup's out parameters and then read by Process, Complete and
      /// OpenPhysicalDestination.
      /// </summary>
      private AbstractFile m_destinationFile;
      private Stream m_destinationStream;
      private bool m_created;
      private byte[] m_buffer;
      private int m_bufferOffset;
      private int m_bufferSize;

      #endregion Private fields
    }

    #endregion Nested classes
  }
}
