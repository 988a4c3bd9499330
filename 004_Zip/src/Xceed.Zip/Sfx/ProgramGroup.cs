namespace Xceed.Zip.Sfx
{
  // holds a collection of programs to run
  // that appear together in a Windows Group
  // when the Sfx module is loaded.
  public class ProgramGroup : INotifyChanges
  {
    // title that show up in the Windows Group
    // that is created to hold the
    // ProgramGroupItems.
    private string m_title = string.Empty;

    // list containing the ProgramGroupItem items
    // held in this ProgramGroup object.
    private ProgramGroupItemList m_itemList = new ProgramGroupItemList();

    // CREATORS:
    public ProgramGroup( string title )
    {
      // The group subscribes to its own list once, here. Items has no setter, so the list is never
      // swapped and the subscription stays valid. The title is stored as given, null included.
      m_title = title;

      // hook into list to know when the world changes:
      ( ( INotifyChanges )m_itemList ).Changed += new ChangedEventHandler( this.ListChanged );
    }

    // PROPERTIES:
    // The title for this ProgramGroup that
    // will appear in the Windows group box
    // when this group is created.
    public string Title
    {
      set
      {
        m_title = value;
        // Raised on every assignment, even when the title is unchanged.
        this.OnChanged();
      }
      get
      {
        return m_title;
      }
    }

    // The ProgramGroupItem objects that are to
    // be executed in the newly created ProgramGroup.
    public ProgramGroupItemList Items
    {
      get
      {
        return m_itemList;
      }
    }

    /// <summary>
    /// Completes the chain of item, list and group, so a change to any item reaches whoever listens
    /// to the group.
    /// </summary>
    private void ListChanged( object sender, System.EventArgs e )
    {
      // any change in the list should bubble out to the parents:
      this.OnChanged();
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
      if ( this.ChangedStorage != null )
        this.ChangedStorage( this, new System.EventArgs() );
    }
  }
}
