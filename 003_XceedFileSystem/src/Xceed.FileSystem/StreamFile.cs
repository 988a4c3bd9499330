/*
 * Exposes a caller-supplied Stream as an AbstractFile, wrapping seekable streams in WindowStream.
 * Each instance creates its own SingleFileFolder as its parent, so the file is the only child of a
 * private root. Opening for read or write returns a MemoryHandlerStream and counts open readers
 * and writers. Only one of them may be open at a time, and the ClosingStream event lowers the
 * count. Delete drops the stream reference, which makes Exists false for good because Create
 * always throws.
 */
using System;
using System.IO;
using Xceed.Utils.Paths;
using Xceed.Utils.Streams;

namespace Xceed.FileSystem
{
	/// <summary>
	/// Represents a file which content is given by a Stream object.
	/// </summary>
	public class StreamFile : AbstractFile
	{
		public StreamFile( Stream stream )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream", "The stream parameter cannot be null. You must provide a valid stream." );

			// Seekable streams are wrapped, and non-seekable ones are used as they are. Size and
			// repositioning later depend on m_stream.CanSeek.
			if( stream.CanSeek )
				m_stream = new WindowStream( stream );
			else
				m_stream = stream;

			// The default name is "SF" plus the hash code, and it is set before the folder is
			// built.
			m_name = "SF" + this.GetHashCode().ToString();
			// The parent folder is created last, after the stream and the name are in place, and
			// it keeps a reference back to this file.
			m_parentFolder = new SingleFileFolder( this );
		}

		public StreamFile( Stream stream, string name )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream", "The stream parameter cannot be null. You must provide a valid stream." );

			if( name == null || name.Length == 0 )
				throw new ArgumentNullException( "name", "The name parameter cannot be empty or null. You must provide a valid name." );

			if( stream.CanSeek )
				m_stream = new WindowStream( stream );
			else
				m_stream = stream;

			m_name = name;
			m_parentFolder = new SingleFileFolder( this );
		}

		protected override string DoName
		{
			get
			{
				return m_name;
			}

			set
			{
				if( value == null || value.Length == 0 )
					throw new ArgumentNullException( "name", "The name parameter cannot be empty or null. You must provide a valid name." );

				m_name = value;
			}
		}

		protected override string DoFullName
		{
			get
			{
				return this.ParentFolder.FullName + this.Name;
			}
		}

		protected override FileAttributes DoAttributes
		{
			get
			{
				return m_attributes;
			}

			// ReadOnly is refused only while a writer is open. Clearing it, or setting it while a
			// reader is open, is accepted.
			set
			{
				// Ensures that we do not go read-only while we are writing
				if( ( value & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly && m_writeRef > 0 )
					throw new FileSystemException( "A StreamFile cannot be set read-only while it is opened for writing" );

				m_attributes = value;
			}
		}

		protected override System.DateTime DoCreationDateTime
		{
			get
			{
				return m_creationDateTime;
			}

			set
			{
				m_creationDateTime = value;
			}
		}

		protected override System.DateTime DoLastWriteDateTime
		{
			get
			{
				return m_lastWriteDateTime;
			}

			set
			{
				m_lastWriteDateTime = value;
			}
		}

		protected override System.DateTime DoLastAccessDateTime
		{
			get
			{
				return m_lastAccessDateTime;
			}

			set
			{
				m_lastAccessDateTime = value;
			}
		}

		protected override AbstractFolder DoParentFolder
		{
			get
			{
				return m_parentFolder;
			}
		}

		protected override AbstractFolder DoRootFolder
		{
			get
			{
				return this.ParentFolder.RootFolder;
			}
		}

		/// <summary>
		/// Existence is tied to the stream reference: it is true from construction until DoDelete
		/// clears it.
		/// </summary>
		protected override bool DoExists
		{
			get
			{
				return m_stream != null;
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
		/// For a seekable stream this is its Length; otherwise -1 is returned, since Length is not
		/// read.
		/// </summary>
		protected override long DoSize
		{
			get
			{
				if( !this.Exists )
					throw new ItemDoesNotExistException( this );

				if( m_stream.CanSeek )
					return m_stream.Length;

				return -1;
			}
		}

		protected override void DoRefresh( FileSystemEventsSession session )
		{
			if( !this.Exists )
				throw new ItemDoesNotExistException( this );

			// Never refreshed, as we cannot reload the original parent.
			// We also certainly do not want to reload anything else.
		}

		/// <summary>
		/// Existence is checked before the ReadOnly flag. Only the reference is dropped here; the
		/// stream itself is not closed.
		/// </summary>
		protected internal override void DoDelete( FileSystemEventsSession session )
		{
			if( !this.Exists )
				throw new ItemDoesNotExistException( this );

			if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				throw new ItemIsReadOnlyException( this );

			m_stream = null;
		}

		/// <summary>
		/// This always throws: ItemAlreadyExistsException while the stream is still attached, and
		/// not-supported once it has been deleted.
		/// </summary>
		protected internal override void DoCreate( FileSystemEventsSession session )
		{
			if( this.Exists )
				throw new ItemAlreadyExistsException( this );

			throw new FileSystemNotSupportedException( "You cannot recreate a StreamFile once it is destroyed.", this );
		}

		public override bool IsSameAs( FileSystemItem target )
		{
			return Object.ReferenceEquals( target, this );
		}

		/// <summary>
		/// Every path is treated as rooted for this file.
		/// </summary>
		protected override bool IsPathRooted( string path )
		{
			return true;
		}

		/// <summary>
		/// The checks run in order: existence, readability, no open writer, then no open reader. A
		/// seekable stream is rewound so that each read starts at offset 0.
		/// </summary>
		protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
		{
			if( !this.Exists )
				throw new ItemDoesNotExistException( this );

			if( !m_stream.CanRead )
				throw new FileSystemNotSupportedException( "The attached stream does not support reading.", this );

			if( m_writeRef > 0 )
				throw new FileSystemNotSupportedException( "Cannot read and write at the same time from a StreamFile.", this );

			if( m_readRef > 0 )
				throw new FileSystemNotSupportedException( "Cannot open a StreamFile for reading more than once at a time.", this );

			if( m_stream.CanSeek )
				m_stream.Seek( 0, SeekOrigin.Begin );

			MemoryHandlerStream ret = new MemoryHandlerStream( m_stream, true, false );
			// The counter rises only after every check has passed and the wrapper has been built,
			// so a failed open leaves both counts unchanged.
			m_readRef++;

			ret.ClosingStream += new ClosingStreamEventHandler( this.OnClosingStream );
			return ret;
		}

		protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
		{
			if( !this.Exists )
				throw new ItemDoesNotExistException( this );

			if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				throw new ItemIsReadOnlyException( this );

			if( !m_stream.CanWrite )
				throw new FileSystemNotSupportedException( "The attached stream does not support writing.", this );

			if( m_readRef > 0 )
				throw new FileSystemNotSupportedException( "Cannot read and write at the same time from a StreamFile.", this );

			if( m_writeRef > 0 )
				throw new FileSystemNotSupportedException( "Cannot open a StreamFile for writing more than once at a time.", this );

			// With overwrite, the stream is rewound, truncated to 0 and flushed. Any failure is
			// swallowed, so when SetLength fails, writing starts at 0 and the old bytes past the
			// new data remain. Without overwrite, writing is appended at the end. A non-seekable
			// stream is written at its current position.
			if( m_stream.CanSeek )
			{
				if( overwrite )
				{
					try
					{
						m_stream.Seek( 0, SeekOrigin.Begin );
						m_stream.SetLength( 0 );
						m_stream.Flush();
					}
					catch
					{
						// Not supported? bad luck...
					}
				}
				else
				{
					m_stream.Seek( 0, SeekOrigin.End );
				}
			}

			MemoryHandlerStream ret = new MemoryHandlerStream( m_stream, false, true );
			m_writeRef++;

			ret.ClosingStream += new ClosingStreamEventHandler( this.OnClosingStream );
			return ret;
		}

		/// <summary>
		/// A reader and a writer are never open together, so a positive read count means the reader
		/// is the stream that is closing. For example, with m_readRef at 1, closing brings it to 0;
		/// otherwise m_writeRef drops by one.
		/// </summary>
		private void OnClosingStream( object sender, EventArgs args )
		{
			if( m_readRef > 0 )
				m_readRef--;
			else
				m_writeRef--;
		}

		private Stream m_stream;
		/// <summary>
		/// Each counter is 0 or 1, because the open methods refuse a second reader or writer.
		/// </summary>
		private int m_readRef;
		private int m_writeRef;

		private SingleFileFolder m_parentFolder;

		private string m_name = string.Empty;
		private FileAttributes m_attributes = FileAttributes.Normal;
		private DateTime m_creationDateTime = DateTime.Now;
		private DateTime m_lastWriteDateTime = DateTime.Now;
		private DateTime m_lastAccessDateTime = DateTime.Now;
	}
}
