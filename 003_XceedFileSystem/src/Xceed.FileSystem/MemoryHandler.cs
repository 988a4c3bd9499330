/*
 * Defines the common state of an in-memory tree node: a name, a parent folder, attributes, three
 * timestamps, an existence flag and four Knows flags. Root climbs the parent chain until
 * MemoryRootHandler, which returns itself. Renaming goes through the parent's RenameItem so that
 * the parent's table is re-keyed before the name changes.
 */
using System;
using System.IO;
using Xceed.Utils.Paths;

namespace Xceed.FileSystem
{
	internal abstract class MemoryHandler
	{
		public abstract string FullName
		{
			get;
		}

		public MemoryHandler( MemoryFolderHandler parent, string name )
		{
			m_parent = parent;
			m_name = name;
			m_attributes = FileAttributes.Normal;
			// Timestamps start at DateTime.MinValue and every Knows flag starts false. Nothing in
			// this class links a flag to its value, so setting a time leaves its flag unchanged.
			m_creation = DateTime.MinValue;
			m_lastAccess = DateTime.MinValue;
			m_lastWrite = DateTime.MinValue;

			this.KnowsAttributes = false;
			this.KnowsCreationTime = false;
			this.KnowsLastAccessTime = false;
			this.KnowsLastWriteTime = false;
		}

		public MemoryFolderHandler Parent
		{
			get
			{
				return m_parent;
			}
		}

		public virtual MemoryRootHandler Root
		{
			get
			{
				// Each level asks its parent, and MemoryRootHandler overrides this to return
				// itself, which ends the walk.
				return m_parent.Root;
			}
		}

		public string Name
		{
			get
			{
				return m_name;
			}

			// RenameItem runs first and may throw when the name is taken, leaving m_name
			// unchanged. It relies on Name still returning the old name while it re-keys the
			// table.
			set
			{
				if( m_parent == null )
					throw new FileSystemInternalException( "Attempting to rename root MemoryFolder." );

				m_parent.RenameItem( this, value );
				m_name = value;
			}
		}

		public virtual FileAttributes Attributes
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

		public DateTime CreationDateTime
		{
			get
			{
				return m_creation;
			}

			set
			{
				m_creation = value;
			}
		}

		public DateTime LastWriteDateTime
		{
			get
			{
				return m_lastWrite;
			}

			set
			{
				m_lastWrite = value;
			}
		}

		public DateTime LastAccessDateTime
		{
			get
			{
				return m_lastAccess;
			}

			set
			{
				m_lastAccess = value;
			}
		}

		public abstract void Create();
		public abstract void Delete();

		// Tells whether this handler exists in the virtual file system
		public bool Exists
		{
			get
			{
				return m_exists;
			}
		}

		/// <summary>
		/// This only works while the name is empty, for example on a handler created without a
		/// name. Once named, an item must be renamed through the Name setter.
		/// </summary>
		public void ForceName( string newName )
		{
			if( m_name.Length > 0 )
				throw new FileSystemInternalException( "Attempting to force a name when the item already has one." );

			m_name = newName;
		}

		public bool KnowsAttributes;
		public bool KnowsCreationTime;
		public bool KnowsLastWriteTime;
		public bool KnowsLastAccessTime;

		// Private Members
		private string m_name = string.Empty;
		private MemoryFolderHandler m_parent;
		private FileAttributes m_attributes;
		private DateTime m_creation;
		private DateTime m_lastWrite;
		private DateTime m_lastAccess;

		/// <summary>
		/// Derived classes set this in Create and Delete; it starts false.
		/// </summary>
		protected bool m_exists;
	}
}
