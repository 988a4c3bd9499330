/*
 * Exception hierarchy for file-system items. FileSystemException carries an optional Item, and
 * each subclass fixes a default message for one kind of failure, such as a missing item, an
 * existing item, a read-only item or a root folder. Constructors that take an inner exception keep
 * the underlying cause, such as the IOException that DiskFolder wraps when a listing fails.
 * InvalidCharacterInPathException also records the path and the position of the offending
 * character.
 */
using System;

namespace Xceed.FileSystem
{
  public class FileSystemException : Exception
  {
    public FileSystemException( string message )
      : base( message )
    {
    }

    public FileSystemException( string message, FileSystemItem item )
      : base( message )
    {
      m_item = item;
    }

    public FileSystemException( string message, FileSystemItem item, Exception inner )
      : base( message, inner )
    {
      m_item = item;
    }

    public FileSystemItem Item
    {
      get { return m_item; }
      // Settable after construction, so a caller can attach the item later.
      set { m_item = value; }
    }

    private FileSystemItem m_item;
  }

  public class FileSystemIOException : FileSystemException
  {
    public FileSystemIOException( string message )
      : base( message )
    {
    }

    public FileSystemIOException( FileSystemItem item, Exception inner )
      : base( "An I/O error occurred while processing the item.", item, inner )
    {
    }

    public FileSystemIOException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }
  }

  public class FileSystemInternalException : FileSystemException
  {
    public FileSystemInternalException( string message )
      : base( message )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item )
      : base( message, item )
    {
    }

    /// <summary>
    /// No item: null is passed through the three-argument base constructor.
    /// </summary>
    public FileSystemInternalException( string message, Exception inner )
      : base( message, null, inner )
    {
    }

    public FileSystemInternalException( string message, FileSystemItem item, Exception inner )
      : base( message, item, inner )
    {
    }

    public FileSystemInternalException( FileSystemItem item )
      : base( "An internal error occurred while processing the item.", item )
    {
    }

    public FileSystemInternalException( Exception inner )
      : base( "An internal error occurred. See the inner exception for details.", null, inner )
    {
    }

    public FileSystemInternalException( FileSystemItem item, Exception inner )
      : base( "An internal error occurred while processing the item. See the inner exception for details.", item, inner )
    {
    }
  }

  public class FileSystemNotSupportedException : FileSystemException
  {
    public FileSystemNotSupportedException( FileSystemItem item )
      : base( "The operation is not supported by the item.", item )
    {
    }

    public FileSystemNotSupportedException( string message, FileSystemItem item )
      : base( message, item )
    {
    }

    public FileSystemNotSupportedException( FileSystemItem item, Exception inner )
      : base( "The operation is not supported by the item.", item, inner )
    {
    }
  }

  /// <summary>
  /// Raised by DiskFolder when an operation needs the folder to exist and it does not.
  /// </summary>
  public class ItemDoesNotExistException : FileSystemException
  {
    public ItemDoesNotExistException( FileSystemItem item )
      : base( "The item does not exist.", item )
    {
    }

    public ItemDoesNotExistException( FileSystemItem item, Exception inner )
      : base( "The item does not exist.", item, inner )
    {
    }
  }

  /// <summary>
  /// DiskFolder also raises this when the move done by a rename fails with an IOException.
  /// </summary>
  public class ItemAlreadyExistsException : FileSystemException
  {
    public ItemAlreadyExistsException( FileSystemItem item )
      : base( "The item already exists.", item )
    {
    }

    public ItemAlreadyExistsException( string message, FileSystemItem item )
      : base( message, item )
    {
    }
  }

  /// <summary>
  /// Raised by DiskFolder.DoDelete when the folder carries the ReadOnly attribute.
  /// </summary>
  public class ItemIsReadOnlyException : FileSystemException
  {
    public ItemIsReadOnlyException( FileSystemItem item )
      : base( "The item is read-only.", item )
    {
    }
  }

  public class ItemIsRootFolderException : FileSystemException
  {
    public ItemIsRootFolderException( FileSystemItem item )
      : base( "The operation cannot be performed on a root folder.", item )
    {
    }

    public ItemIsRootFolderException( string message, FileSystemItem item )
      : base( message, item )
    {
    }
  }

  public class ItemIsFolderException : FileSystemException
  {
    /// <summary>
    /// fullName is quoted into the message, separately from the item that is stored.
    /// </summary>
    public ItemIsFolderException( string fullName, FileSystemItem item )
      : base( "'" + fullName + "' names a folder, not a file.", item )
    {
    }
  }

  public class ItemFailToDeleteException : FileSystemException
  {
    public ItemFailToDeleteException( FileSystemItem item, Exception inner )
      : base( "The item could not be deleted.", item, inner )
    {
    }
  }

  public class InvalidCharacterInPathException : FileSystemException
  {
    /// <summary>
    /// index must lie inside path, since the message reads path[index] while the exception is
    /// built; for path ab?c and index 2 the message names ? at position 2.
    /// </summary>
    public InvalidCharacterInPathException( string path, int index, char[] invalidChars, FileSystemItem item )
      : base( "The path '" + path + "' contains the invalid character '" + path[ index ] + "' at position " + index + ".", item )
    {
      m_path = path;
      m_index = index;
    }

    /// <summary>
    /// Reads the character again from the stored path and index.
    /// </summary>
    public char InvalidChar
    {
      get { return m_path[ m_index ]; }
    }

    private string m_path;
    private int m_index;
  }
}
