namespace Xceed.Zip.Sfx
{
  // defines a program item that is to
  // be created in a Windows Group when
  // the Sfx module is loaded. The items
  // are considered to be part of a Windows Group,
  // and will appear in the Group box when
  // the Sfx is executed.
  public class ProgramGroupItem : INotifyChanges
  {
    // the textual explanation that
    // appears under the icon in the
    // Windows Group box.
    private string m_description = string.Empty;

    // the file to be opened when the item
    // is double-clicked in the Group box.
    private string m_fileName = string.Empty;

    // CREATORS:
    public ProgramGroupItem( string description, string fileToOpen )
    {
      // Both values are stored as given, with no check for null or empty.
      m_description = description;
      m_fileName = fileToOpen;
    }

    // PROPERTIES:
    // The description the appears under the item.
    public string Description
    {
      set
      {
        m_description = value;
        // Fires on every assignment, even of the same value. A list holding this item passes it on
        // as its own change.
        this.OnChanged();
      }
      get
      {
        return m_description;
      }
    }

    // The file to open when the item is double-clicked.
    public string FileToOpen
    {
      set
      {
        m_fileName = value;
        // Same rule as Description: any assignment raises Changed.
        this.OnChanged();
      }
      get
      {
        return m_fileName;
      }
    }

    // -------------------------------
    // INotifyChanges support
    // -------------------------------

    // ---------------------
    // INotifyChanges IMPL:
    // ---------------------
    private event ChangedEventHandler ChangedStorage;

    event ChangedEventHandler INotifyChanges.Changed
    {
      add
      {
        this.ChangedStorage += value;
      }
      remove
      {
        this.ChangedStorage -= value;
      }
    }

    // fire off the event:
    private void OnChanged()
    {
      // The null test covers an item with no listeners yet, such as one not held by any list.
      if ( this.ChangedStorage != null )
        this.ChangedStorage( this, new System.EventArgs() );
    }
  }
}
