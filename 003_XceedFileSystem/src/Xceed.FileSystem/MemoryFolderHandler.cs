/*
 * Models one folder node of an in-memory file tree, with one name-keyed table for child files and
 * one for child folders. GetFile and GetFolder resolve a separator-delimited path one segment at a
 * time, recursing into child folders. They add any missing handler to the tables as they go, and a
 * new folder handler starts with Exists false until Create is called. Create and Delete flip the
 * existence flag and then register or unregister the handler in its parent. The Name setter of a
 * child calls RenameItem so that the parent re-keys it. Each table is only touched while holding a
 * lock on its own SyncRoot.
 */
using System;
using System.Collections;
using Xceed.Utils.Paths;

namespace Xceed.FileSystem
{
	internal class MemoryFolderHandler : MemoryHandler
	{
		public MemoryFolderHandler( MemoryFolderHandler parent, string name )
			: base( parent, name )
		{
		}

		// Properties
		public override string FullName
		{
			get
			{
				// The parent's FullName already ends with the separator, so a folder named a
				// directly under the root gives the root's FullName + "a" + separator. The root
				// overrides this, so the null Parent at the top is never reached here.
				return this.Parent.FullName + this.Name + Path.DirectorySeparatorString;
			}
		}

		public override void Create()
		{
			// The flag is set before the parent is told. ChildFolderCreated only adds an entry
			// when the name is not already a key, so a handler that GetFolder already registered
			// stays in place.
			m_exists = true;

			MemoryFolderHandler parent = this.Parent;
			if( parent != null )
				parent.ChildFolderCreated( this );
		}

		public override void Delete()
		{
			// Removes this name from the parent's table, so a later GetFolder with the same name
			// builds a fresh handler. This handler's own child tables are not cleared.
			m_exists = false;

			MemoryFolderHandler parent = this.Parent;
			if( parent != null )
				parent.ChildFolderDeleted( this );
		}

		/// <summary>
		/// Lists child folders first and then files, skipping entries whose Exists is false. These
		/// are the placeholders that GetFile or GetFolder added but that were never created.
		/// </summary>
		public MemoryHandler[] GetChildItems()
		{
			ArrayList res = new ArrayList( m_files.Count + m_folders.Count );

			lock( m_folders.SyncRoot )
				foreach( DictionaryEntry ent in m_folders )
				{
					MemoryHandler handler = (MemoryHandler) ent.Value;
					if( handler.Exists )
					{
						res.Add( handler );
					}
				}

			lock( m_files.SyncRoot )
				foreach( DictionaryEntry ent in m_files )
				{
					MemoryHandler handler = (MemoryHandler) ent.Value;
					if( handler.Exists )
					{
						res.Add( handler );
					}
				}

			return (MemoryHandler[]) res.ToArray( typeof( MemoryHandler ) );
		}

		/// <summary>
		/// The name comes from the MemoryFileHandler(this) constructor. If that name is already a
		/// key, the call throws rather than replacing the existing entry.
		/// </summary>
		public MemoryFileHandler GetFile()
		{
			MemoryFileHandler retFile = new MemoryFileHandler( this );

			lock( m_files.SyncRoot )
			{
				if( m_files.Contains( retFile.Name )  )
					throw new FileSystemInternalException( "Failed to create a unique MemoryFile." );

				m_files.Add( retFile.Name, retFile );
			}
			return retFile;
		}

		/// <summary>
		/// Drops one leading separator, then splits at the first separator. For segments a, b and
		/// c.txt, head is a and tail is b + separator + c.txt. The call finds or adds folder a and
		/// recurses with the tail until only c.txt is left, which is looked up or added as a file.
		/// </summary>
		public MemoryFileHandler GetFile( string name )
		{
			if( name == null )
				throw new ArgumentNullException( "name" );

			if( name.StartsWith( Path.DirectorySeparatorString ) )
				name = name.Substring( 1, name.Length - 1 );

			if( name.Length == 0 )
				throw new ArgumentException( "The filename is empty.", "name" );

			int pos = name.IndexOf( Path.DirectorySeparatorChar );

			string head = pos == -1 ? name : name.Substring( 0, pos );
			string tail = pos == -1 ? string.Empty : name.Substring( pos + 1, name.Length - pos - 1 );

			// This is reached when, after one leading separator is removed, the name is a single
			// separator.
			if( head.Length == 0 && tail.Length == 0 )
				throw new ArgumentException( "The filename is empty." );

			// There is no further separator, so head names a file directly in this folder. It is
			// returned if present and otherwise added as a new handler.
			if( tail.Length == 0 )
			{
				lock( m_files.SyncRoot )
				{
					MemoryFileHandler ret = (MemoryFileHandler) m_files[ head ];

					if( ret == null )
					{
						ret = new MemoryFileHandler( this, head );
						m_files.Add( head, ret );
					}

					return ret;
				}
			}

			// The lock on this folder's table is released before recursing, so only one folder
			// table is locked at a time during the walk.
			MemoryFolderHandler folder = null;
			lock( m_folders.SyncRoot )
			{
				folder = (MemoryFolderHandler) m_folders[ head ];

				if( folder == null )
				{
					folder = new MemoryFolderHandler( this, head );
					m_folders.Add( head, folder );
				}
			}

			return folder.GetFile( tail );
		}

		/// <summary>
		/// Strips one trailing and then one leading separator, so a bare separator or an empty
		/// string returns this folder itself. Otherwise it walks the segments like GetFile, adding
		/// any missing folder handlers along the way.
		/// </summary>
		public MemoryFolderHandler GetFolder( string name )
		{
			if( name == null )
				throw new ArgumentNullException( "name" );

			if( name.EndsWith( Path.DirectorySeparatorString ) )
				name = name.Substring( 0, name.Length - 1 );
			if( name.StartsWith( Path.DirectorySeparatorString ) )
				name = name.Substring( 1, name.Length - 1 );

			if( name.Length == 0 )
				return this;

			int pos = name.IndexOf( Path.DirectorySeparatorChar );

			string head = pos == -1 ? name : name.Substring( 0, pos );
			string tail = pos == -1 ? string.Empty : name.Substring( pos + 1, name.Length - pos - 1 );

			// This is reached when two separators remain after stripping, because the single
			// separator left gives an empty head and an empty tail.
			if( head.Length == 0 && tail.Length == 0 )
				return this;

			MemoryFolderHandler folder = null;
			lock( m_folders.SyncRoot )
			{
				folder = (MemoryFolderHandler) m_folders[ head ];

				if( folder == null )
				{
					folder = new MemoryFolderHandler( this, head );
					m_folders.Add( head, folder );
				}
			}

			if( tail.Length == 0 )
				return folder;

			return folder.GetFolder( tail );
		}

		/// <summary>
		/// This runs from MemoryHandler's Name setter before the handler's name field changes, so
		/// handler.Name is still the old key when it is removed. A new name held by an existing
		/// handler is refused. A non-existing placeholder under that name is replaced by the
		/// renamed handler.
		/// </summary>
		internal void RenameItem( MemoryHandler handler, string newName )
		{
			if( handler is MemoryFolderHandler )
			{
				lock( m_folders.SyncRoot )
				{
					if( m_folders.Contains( newName ) && ( (MemoryHandler) m_folders[ newName ] ).Exists )
						throw new ItemAlreadyExistsException( "Cannot rename item '" + handler.Name + "' to '" + newName + "' as it already exists", null );

					m_folders.Remove( handler.Name );
					if( !m_folders.Contains( newName ) )
						m_folders.Add( newName, handler );
					else
					{
						m_folders.Remove( newName );
						m_folders.Add( newName, handler );
					}
				}
				return;
			}

			lock( m_files.SyncRoot )
			{
				if( m_files.Contains( newName ) && ( (MemoryHandler) m_files[ newName ] ).Exists )
					throw new ItemAlreadyExistsException( "Cannot rename item '" + handler.Name + "' to '" + newName + "' as it already exists", null );

				m_files.Remove( handler.Name );
				if( !m_files.Contains( newName ) )
					m_files.Add( newName, handler );
				else
				{
					m_files.Remove( newName );
					m_files.Add( newName, handler );
				}
			}
		}

		/// <summary>
		/// An entry already present under this name is left in place, so the child is not added
		/// twice.
		/// </summary>
		internal void ChildFileCreated( MemoryFileHandler child )
		{
			string fileName = child.Name;
			lock( m_files.SyncRoot )
				if( !m_files.ContainsKey( fileName ) )
					m_files.Add( fileName, child );
		}

		internal void ChildFolderCreated( MemoryFolderHandler child )
		{
			string folderName = child.Name;
			lock( m_folders.SyncRoot )
				if( !m_folders.ContainsKey( folderName ) )
					m_folders.Add( folderName, child );
		}

		/// <summary>
		/// Removes whatever entry has the child's name, without checking that it is this same
		/// handler.
		/// </summary>
		internal void ChildFileDeleted( MemoryFileHandler child )
		{
			lock( m_files.SyncRoot )
				m_files.Remove( child.Name );
		}

		internal void ChildFolderDeleted( MemoryFolderHandler child )
		{
			lock( m_folders.SyncRoot )
				m_folders.Remove( child.Name );
		}

		// Private Members
		private Hashtable m_files = new Hashtable();
		/// <summary>
		/// Both tables map a child's name to its handler, including entries whose Exists is false.
		/// Hashtable's default key comparison is case-sensitive, so "A" and "a" are different
		/// children.
		/// </summary>
		private Hashtable m_folders = new Hashtable();
	}
}
