/*
 * Serves as the root folder of one in-memory tree, identified by a world name. A static table maps
 * world names to weak references, so a live root can be found again by name while an unreferenced
 * one can be collected. The public constructor picks a free "RAM" + number name. GetRoot finds or
 * creates a root for a given name, and the ref overload splits "world:path" first. Dead entries
 * are pruned whenever the table has grown by more than 50 since the last pruning.
 */
using System;
using System.Collections;
using Xceed.Utils.Paths;

namespace Xceed.FileSystem
{
	internal class MemoryRootHandler : MemoryFolderHandler
	{
		public MemoryRootHandler() : base( null, string.Empty )
		{
			// For example, if the hash is 1234, the name is "RAM1234". If a live root holds that
			// name, "RAM1235" is tried next, and so on. A dead entry under the candidate name is
			// removed and the name is reused.
			int seed = this.GetHashCode();
			m_worldName = "RAM" + seed;

			lock( mg_worlds.SyncRoot )
			{
				WeakReference item = mg_worlds[ m_worldName ] as WeakReference;
				while( item != null )
				{
					if( item.IsAlive )
					{
						m_worldName = "RAM" + ++seed;
						item = mg_worlds[ m_worldName ] as WeakReference;
					}
					else
					{
						mg_worlds.Remove( m_worldName );
						item = null;
					}
				}

				// If the last cleanup left 10 entries, cleanup runs once the table holds 61 or
				// more.
				if( mg_lastCleanupCount + 50 < mg_worlds.Count )
					CleanWorlds();

				mg_worlds.Add( m_worldName, new WeakReference( this ) );
			}

			m_exists = true;
		}

		/// <summary>
		/// This constructor does not register itself; GetRoot adds the table entry.
		/// </summary>
		private MemoryRootHandler( string worldName ) : base( null, string.Empty )
		{
			if( worldName == null || worldName.Length == 0 )
				throw new FileSystemInternalException( "Invalid virtual memory drive name." );
			
			m_worldName = worldName;
			m_exists = true;
		}

		// Properties
		public override string FullName
		{
			get
			{
				// This produces, for example, "RAM1234:" followed by the separator, and every
				// child's FullName builds on this prefix.
				return m_worldName + ":" + Path.DirectorySeparatorString;
			}
		}

		public override MemoryRootHandler Root
		{
			get
			{
				return this;
			}
		}

		public string WorldName
		{
			get
			{
				return m_worldName;
			}
		}

		/// <summary>
		/// The root exists from construction onward, so Create and Delete do nothing.
		/// </summary>
		public override void Create()
		{
		}

		public override void Delete()
		{
		}

		public static MemoryRootHandler GetRoot( string worldName )
		{
			lock( mg_worlds.SyncRoot )
			{
				MemoryRootHandler ret = null;

				// An entry whose root was collected is removed and a new, empty root is created
				// under the same name. A tree's contents do not outlive its root.
				if( mg_worlds.Contains( worldName ) )
				{
					WeakReference item = mg_worlds[ worldName ] as WeakReference;
					if( item == null )
						mg_worlds.Remove( worldName );
					else
					{
						ret = item.Target as MemoryRootHandler;
						if( ret == null )
							mg_worlds.Remove( worldName );
						else
							return ret;
					}
				}

				if( mg_lastCleanupCount + 50 < mg_worlds.Count )
					CleanWorlds();

				ret = new MemoryRootHandler( worldName );
				mg_worlds.Add( worldName, new WeakReference( ret ) );
				return ret;
			}
		}

		/// <summary>
		/// Splits at the first colon only. "RAM12:" + separator + "a" gives root "RAM12" and
		/// overwrites the caller's string with separator + "a". A missing colon or an empty part on
		/// either side throws.
		/// </summary>
		public static MemoryRootHandler GetRoot( ref string fullName )
		{
			string[] parts = fullName.Split( new char[] { ':' }, 2 );
			if( parts.Length != 2 || parts[ 0 ].Length == 0 || parts[ 1 ].Length == 0 )
				throw new ArgumentException( "The memory file name must contain a root part and a file name.", "fullName" );

			MemoryRootHandler ret = GetRoot( parts[ 0 ] );
			fullName = parts[ 1 ];
			return ret;
		}

		/// <summary>
		/// Dead keys are collected first because the Hashtable cannot be changed while its Keys are
		/// being enumerated. Callers already hold the table's lock.
		/// </summary>
		private static void CleanWorlds()
		{
			ArrayList toRemove = new ArrayList( mg_worlds.Count );

			foreach( string name in mg_worlds.Keys )
				if( !(  ( mg_worlds[ name ] as WeakReference ).IsAlive ) )
					toRemove.Add( name );

			foreach( string name in toRemove )
				mg_worlds.Remove( name );

			mg_lastCleanupCount = mg_worlds.Count;
		}

		private string m_worldName = string.Empty;
		private static Hashtable mg_worlds = new Hashtable();
		private static long mg_lastCleanupCount = 0;
	}
}
