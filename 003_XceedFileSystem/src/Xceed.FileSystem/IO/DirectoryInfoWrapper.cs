/*
 * Wraps a System.IO.DirectoryInfo behind IDirectoryInfo and passes each call straight to the
 * wrapped object. Any DirectoryInfo, FileInfo or FileSystemInfo it returns is turned into the
 * matching wrapper. Parent and Root go through ConvertDir, which maps null to null. The listing
 * methods map whole arrays through ConvertAll, each with its own converter.
 */
using System;
using System.IO;

namespace Xceed.FileSystem.IO
{
	/// <summary>
	/// DirectoryInfo wrapper. See IDirectoryInfo.
	/// </summary>
	internal class DirectoryInfoWrapper : FileSystemInfoWrapper, IDirectoryInfo
	{
		/// <summary>
		/// The constructor is private, so outside code gets instances only through ConvertDir,
		/// which also handles a null argument.
		/// </summary>
		private DirectoryInfoWrapper( System.IO.DirectoryInfo dirInfo ) : base( dirInfo )
		{
			m_dirInfo = dirInfo;
		}

		public IDirectoryInfo Parent
		{
			get
			{
				// DirectoryInfo.Parent is null for a root directory, and ConvertDir then returns
				// null instead of a wrapper around null.
				return DirectoryInfoWrapper.ConvertDir( m_dirInfo.Parent );
			}
		}

		public IDirectoryInfo Root
		{
			get
			{
				return DirectoryInfoWrapper.ConvertDir( m_dirInfo.Root );
			}
		}

		public void Create()
		{
			m_dirInfo.Create();
		}

		public IDirectoryInfo[] GetDirectories()
		{
			return ConvertAll<System.IO.DirectoryInfo, IDirectoryInfo>( m_dirInfo.GetDirectories(), new Converter<System.IO.DirectoryInfo, IDirectoryInfo>( DirectoryInfoWrapper.ConvertDir ) );
		}

		public IFileInfo[] GetFiles()
		{
			return ConvertAll<System.IO.FileInfo, IFileInfo>( m_dirInfo.GetFiles(), new Converter<System.IO.FileInfo, IFileInfo>( FileInfoWrapper.ConvertFile ) );
		}

		public IFileSystemInfo[] GetFileSystemInfos()
		{
			return ConvertAll<System.IO.FileSystemInfo, IFileSystemInfo>( m_dirInfo.GetFileSystemInfos(), new Converter<System.IO.FileSystemInfo, IFileSystemInfo>( FileSystemInfoWrapper.ConvertFileSystemInfo ) );
		}

		public void MoveTo( string destDirName )
		{
			m_dirInfo.MoveTo( destDirName );
		}

		public void Delete()
		{
			m_dirInfo.Delete();
		}

		internal static IDirectoryInfo ConvertDir( System.IO.DirectoryInfo dirInfo )
		{
			if( dirInfo == null )
				return null;

			return new DirectoryInfoWrapper( dirInfo );
		}

		/// <summary>
		/// Builds a target array of the same length and converts position by position, so order is
		/// kept and an empty source gives an empty array. A null source array fails on
		/// source.Length.
		/// </summary>
		internal static TTarget[] ConvertAll<TSource, TTarget>( TSource[] source, Converter<TSource, TTarget> converter )
		{
			TTarget[] targets = new TTarget[ source.Length ];
			for( int i = 0; i < source.Length; i++ )
				targets[ i ] = converter( source[ i ] );

			return targets;
		}

		// Private Members
		private System.IO.DirectoryInfo m_dirInfo;
	}
}
