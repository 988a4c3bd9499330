/*
 * Provides a root folder whose only possible child is the one AbstractFile handed to its
 * constructor, and StreamFile creates one as its parent. As a root, it has no parent, is its own
 * root, always exists and reports fixed Directory | Normal attributes. Its name is built from its
 * hash code. Its setters, Create and Delete throw internal exceptions. GetFile returns the held
 * file only on an exact ordinal name match and otherwise returns a new NullFile. That NullFile
 * reports that it does not exist and refuses all I/O, while GetFolder is not supported at all.
 */
using System;
using System.IO;

using Xceed.Utils.Paths;

namespace Xceed.FileSystem
{
	internal class SingleFileFolder : AbstractFolder
	{
		/// <summary>
		/// Field initializers run before this body, so m_creationDateTime is already set and all
		/// three timestamps end up equal.
		/// </summary>
		public SingleFileFolder( AbstractFile file )
		{
			m_file = file;

			m_lastAccessDateTime = m_creationDateTime;
			m_lastWriteDateTime = m_creationDateTime;
		}

		protected override string DoName
		{
			get
			{
				// The name is recomputed from GetHashCode on every read and is prefixed with
				// "SFF".
				return "SFF" + this.GetHashCode().ToString();
			}

			set
			{
				throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
			}
		}

		protected override string DoFullName
		{
			get
			{
				// This gives the name, a colon and the separator. StreamFile and NullFile full
				// names append their own name to it.
				return this.Name + ":" + Xceed.Utils.Paths.Path.DirectorySeparatorString;
			}
		}

		protected override FileAttributes DoAttributes
		{
			get
			{
				return FileAttributes.Directory | FileAttributes.Normal;
			}

			set
			{
				throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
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
				throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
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
				throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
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
				throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
			}
		}

		protected override AbstractFolder DoParentFolder
		{
			get
			{
				return null;
			}
		}

		protected override AbstractFolder DoRootFolder
		{
			get
			{
				return this;
			}
		}

		protected override bool DoExists
		{
			get
			{
				return true;
			}
		}

		protected override IBatchUpdateable BatchUpdateable
		{
			get
			{
				return null;
			}
		}

		protected internal override void DoDelete( FileSystemEventsSession session )
		{
			throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
		}

		protected internal override void DoCreate( FileSystemEventsSession session )
		{
			throw new FileSystemInternalException( "Should have been caught since we are a root folder.", this );
		}

		/// <summary>
		/// Refreshing passes through to the held file, since the folder has no state of its own to
		/// reload.
		/// </summary>
		protected override void DoRefresh( FileSystemEventsSession session )
		{
			if( m_file != null )
				m_file.Refresh();
		}

		public override bool IsSameAs( FileSystemItem target )
		{
			return Object.ReferenceEquals( target, this );
		}

		/// <summary>
		/// Only paths that start with this folder's full name, including its colon and separator,
		/// count as rooted here.
		/// </summary>
		protected override bool IsPathRooted( string path )
		{
			return path.StartsWith( this.FullName );
		}

		/// <summary>
		/// The child list is empty once the held file no longer exists, for example after a
		/// StreamFile has been deleted.
		/// </summary>
		protected override FileSystemItem[] DoGetChildItems( FileSystemEventsSession session )
		{
			if( m_file == null || !m_file.Exists )
				return new FileSystemItem[ 0 ];

			return new FileSystemItem[] { m_file };
		}

		/// <summary>
		/// The comparison is ordinal and case-sensitive, so asking for "A" when the file is named
		/// "a" gives a NullFile. Each mismatch creates a new NullFile that is not stored anywhere.
		/// </summary>
		protected override AbstractFile DoGetFile( FileSystemEventsSession session, string fileName )
		{
			if( m_file == null || string.CompareOrdinal( m_file.Name, fileName ) != 0 )
				return new NullFile( this, fileName );

			return m_file;
		}

		protected override AbstractFolder DoGetFolder( FileSystemEventsSession session, string folderName )
		{
			throw new FileSystemNotSupportedException( "You can only get the original file from this root folder.", this );
		}

		protected override bool DoIsRoot
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Represents a named file under this folder that never exists. Its attributes and
		/// timestamps can be read and set in memory. Size, Refresh and Delete throw
		/// ItemDoesNotExistException, and Create, reading and writing are not supported.
		/// </summary>
		private class NullFile : AbstractFile
		{
			// Constructors
			public NullFile( SingleFileFolder parent, string name )
			{
				// An empty name is rejected with the same ArgumentNullException as a null name.
				if( name == null || name.Length == 0 )
					throw new ArgumentNullException( "name", "The name parameter cannot be empty or null. You must provide a valid name." );

				m_name = name;
				m_parentFolder = parent;
			}

			// Properties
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

				set
				{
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

			protected override bool DoExists
			{
				get
				{
					return false;
				}
			}

			protected override IBatchUpdateable BatchUpdateable
			{
				get
				{
					return null;
				}
			}

			protected override long DoSize
			{
				get
				{
					throw new ItemDoesNotExistException( this );
				}
			}

			protected override void DoRefresh( FileSystemEventsSession session )
			{
				throw new ItemDoesNotExistException( this );
			}

			protected internal override void DoDelete( FileSystemEventsSession session )
			{
				throw new ItemDoesNotExistException( this );
			}

			protected internal override void DoCreate( FileSystemEventsSession session )
			{
				throw new FileSystemNotSupportedException( "You cannot create another file from a SingleFileFolder.", this );
			}

			public override bool IsSameAs( FileSystemItem target )
			{
				return Object.ReferenceEquals( target, this );
			}

			protected override bool IsPathRooted( string path )
			{
				// Whether a path is rooted is decided by the parent SingleFileFolder's prefix
				// check.
				return m_parentFolder.IsPathRooted( path );
			}

			protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share, FileOptions fileOptions )
			{
				throw new FileSystemNotSupportedException( "Reading is not supported.", this );
			}

			protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share, FileOptions fileOptions )
			{
				throw new FileSystemNotSupportedException( "Writing is not supported.", this );
			}

			private string m_name = string.Empty;
			private SingleFileFolder m_parentFolder;
			private FileAttributes m_attributes = FileAttributes.Normal;
			/// <summary>
			/// All three timestamps are captured when the placeholder is constructed.
			/// </summary>
			private DateTime m_creationDateTime = DateTime.Now;
			private DateTime m_lastWriteDateTime = DateTime.Now;
			private DateTime m_lastAccessDateTime = DateTime.Now;
		}

		/// <summary>
		/// The held file may be null, and every member that uses it checks for that first.
		/// </summary>
		private AbstractFile m_file;

		private DateTime m_lastWriteDateTime;
		private DateTime m_lastAccessDateTime;
		private DateTime m_creationDateTime = DateTime.Now;
	}
}
