/*
 * Exposes read-only name, attribute, date and size values of one AbstractFile, reading each value
 * from that file on every access.
 */
using System;
using System.ComponentModel;

namespace Xceed.FileSystem.Quick
{
  [EditorBrowsable( EditorBrowsableState.Never )]
  public class AbstractQuickActionItem
  {
    protected AbstractFile m_abstractFile;

    /// <summary>
    /// The constructor is protected, so only subclasses create items. Rejecting a null file lets
    /// every property read m_abstractFile without a check.
    /// </summary>
    protected AbstractQuickActionItem( AbstractFile abstractFile )
    {
      if( abstractFile == null )
        throw new ArgumentNullException( "abstractFile" );

      m_abstractFile = abstractFile;
    }

    public string Name
    {
      get
      {
        return m_abstractFile.Name;
      }
    }

    public string FullName
    {
      get
      {
        return m_abstractFile.FullName;
      }
    }

    public System.IO.FileAttributes Attributes
    {
      get
      {
        return m_abstractFile.Attributes;
      }
    }

    public DateTime LastWriteDateTime
    {
      get
      {
        return m_abstractFile.LastWriteDateTime;
      }
    }

    public DateTime LastAccessDateTime
    {
      get
      {
        return m_abstractFile.LastAccessDateTime;
      }
    }

    public DateTime CreationDateTime
    {
      get
      {
        return m_abstractFile.CreationDateTime;
      }
    }

    public long Size
    {
      get
      {
        return m_abstractFile.Size;
      }
    }
  }
}
