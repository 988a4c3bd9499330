/*
 * Holds an extension, an application and a description. Each setter stores its value and then
 * raises the explicitly implemented INotifyChanges.Changed event, so a subscriber learns of every
 * change made through the properties.
 */
using System;

namespace Xceed.Zip.Sfx
{
  public class ExtensionAssociation : INotifyChanges
  {
    #region contructor

    /// <summary>
    /// The fields are assigned directly here, so building an instance never raises Changed.
    /// </summary>
    public ExtensionAssociation( string extension, string application, string description )
    {
      m_extension = extension;
      m_application = application;
      m_description = description;
    }

    #endregion

    #region public properties

    public string Extension
    {
      get
      {
        return m_extension;
      }
      set
      {
        m_extension = value;
        this.OnChanged();
      }
    }

    public string Application
    {
      get
      {
        return m_application;
      }
      set
      {
        m_application = value;
        this.OnChanged();
      }
    }

    public string Description
    {
      get
      {
        return m_description;
      }
      set
      {
        m_description = value;
        this.OnChanged();
      }
    }

    #endregion

    #region Private members
    /// <summary>
    /// This is the backing delegate for the explicit Changed event. It stays null until someone
    /// subscribes through the INotifyChanges interface.
    /// </summary>
    ChangedEventHandler ChangedStorage;
    private string m_extension = string.Empty;
    private string m_application = string.Empty;
    private string m_description = string.Empty;
    #endregion Private members

    #region Explicit implementation

    event ChangedEventHandler INotifyChanges.Changed
    {
      add
      {
        ChangedStorage += value;
      }
      remove
      {
        ChangedStorage -= value;
      }
    }
    #endregion Explicit implementation

    #region private method
    /// <summary>
    /// The event is raised with a new EventArgs only when a handler is attached; with no subscriber
    /// a setter just stores its value.
    /// </summary>
    private void OnChanged()
    {
      if( ChangedStorage != null )
        ChangedStorage( this, new EventArgs() );
    }
    #endregion private method

  } // class
} // namespace
