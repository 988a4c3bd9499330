/*
 * Declares managed counterparts of Kernel32 file API types: the copy-progress callback signature
 * and its result codes, the access and move flag sets, the attribute info-level selector, and a
 * record for directory search results.
 */
namespace Xceed.Utils.Win32
{
	/// <summary>
	/// Members take 0 to 3 in declaration order, so reordering them changes the value each one
	/// hands back through the progress callback.
	/// </summary>
	internal enum CopyProgressResult : uint
	{
		Continue,
		Cancel,
		Stop,
		Quiet
	}

	/// <summary>
	/// The callback's return value tells the native copy routine whether to go on, cancel, stop or
	/// stop reporting progress.
	/// </summary>
	internal delegate CopyProgressResult CopyProgressRoutine( long TotalFileSize,
		long TotalBytesTransferred,
		long StreamSize,
		long StreamBytesTransferred,
		uint dwStreamNumber,
		CopyProgressCallbackReason dwCallbackReason,
		System.IntPtr hSourceFile,
		System.IntPtr hDestinationFile,
		System.IntPtr lpData );

	/// <summary>
	/// Several names share one bit, such as ReadData and ListDirectory at 0x1, so the name shown
	/// for a value may differ from the one written; ReadWrite is 0x3.
	/// </summary>
	[System.Flags] internal enum ExtendedFileAccess : uint
	{
		ReadData			= 0x00000001,
		ListDirectory		= 0x00000001,
		WriteData			= 0x00000002,
		AddFile				= 0x00000002,
		AppendData			= 0x00000004,
		AddSubDirectory		= 0x00000004,
		CreatePipeInstance	= 0x00000004,
		ReadEA				= 0x00000008,
		WriteEA				= 0x00000010,
		Execute				= 0x00000020,
		Traverse			= 0x00000020,
		DeleteChild			= 0x00000040,
		ReadAttributes		= 0x00000080,
		WriteAttributes		= 0x00000100,
		Read				= 0x00000001,
		Write				= 0x00000002,
		ReadWrite			= Read | Write
	}

	/// <summary>
	/// Only GetFileExInfoStandard, value 0, selects data; the last member marks the count.
	/// </summary>
	internal enum GET_FILEEX_INFO_LEVELS
	{
		GetFileExInfoStandard,
		GetFileExMaxInfoLevel
	}

	[System.Flags] internal enum MoveFileFlags : uint
	{
		None				= 0x00000000,
		ReplaceExisting		= 0x00000001,
		CopyAllowed			= 0x00000002,
		DelayUntilReboot	= 0x00000004,
		WriteThrough		= 0x00000008,
		CreateHardLink		= 0x00000010,
		FailIfNotTrackable	= 0x00000020
	}

	/// <summary>
	/// Times are held as DateTime values and the size as one 64-bit long.
	/// </summary>
	internal struct Win32FindData
	{
		public System.IO.FileAttributes FileAttributes;
		public uint ReparsePointTags;
		public System.DateTime CreationTime;
		public System.DateTime LastAccessTime;
		public System.DateTime LastWriteTime;
		public long FileSize;
		public string FileName;
		public string Alternate;
	}
}
