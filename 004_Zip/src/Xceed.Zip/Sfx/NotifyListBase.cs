namespace Xceed.Zip.Sfx
{
  using Xceed.Utils.Collections;

  /// <summary>
  /// A list that raises Changed when its membership changes and also when any member that itself
  /// notifies reports a change.
  /// </summary>
  public class NotifyListBase : ListBase, INotifyChanges
  {
    internal NotifyListBase()
    {
    }

    internal NotifyListBase( NotifyListBase template )
      : base( template )
    {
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

    // the contents of the list have changed, pass up the event:
    internal void OnItemChanged( object sender, System.EventArgs e )
    {
      // The member's change is passed on with the list as sender, so listeners see the list and
      // not the item.
      this.OnChanged();
    }

    // method overrides to keep track of INotifyChanged collections
    protected override void OnInsertComplete( int index, object value )
    {
      // Every subscription made here is undone on remove, replace or clear. An item added twice is
      // subscribed twice and keeps one subscription after one removal.
      INotifyChanges notifyChanges = value as INotifyChanges;
      if ( notifyChanges != null )
        notifyChanges.Changed += new ChangedEventHandler( this.OnItemChanged );

      // always call OnChanged even if the 'notifier' isn't an INotifyChanges:
      this.OnChanged();
    }

    protected override void OnRemoveComplete( int index, object value )
    {
      INotifyChanges notifyChanges = value as INotifyChanges;
      if ( notifyChanges != null )
        notifyChanges.Changed -= new ChangedEventHandler( this.OnItemChanged );

      // always call OnChanged even if the 'notifier' isn't an INotifyChanges:
      this.OnChanged();
    }

    protected override void OnClear( ref bool cancel )
    {
      // Unhooks every current item before the list is cleared. This override never sets cancel.
      foreach ( object item in this.Array )
      {
        INotifyChanges notifyChanges = item as INotifyChanges;
        if ( notifyChanges != null )
          notifyChanges.Changed -= new ChangedEventHandler( this.OnItemChanged );
      }

      // always call OnChanged even if the 'notifier' isn't an INotifyChanges:
      this.OnChanged();
    }

    protected override void OnSetComplete( int index, object oldValue, object newValue )
    {
      // The old value is unhooked before the new one is hooked, so an item replaced by itself
      // stays subscribed exactly once.
      INotifyChanges notifyChanges = oldValue as INotifyChanges;
      if ( notifyChanges != null )
        notifyChanges.Changed -= new ChangedEventHandler( this.OnItemChanged );

      notifyChanges = newValue as INotifyChanges;
      if ( notifyChanges != null )
        notifyChanges.Changed += new ChangedEventHandler( this.OnItemChanged );

      // always call OnChanged even if the 'notifier' isn't an INotifyChanges:
      this.OnChanged();
    }
  }
}
