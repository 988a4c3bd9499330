namespace Xceed.Zip.Sfx
{
  // Defines a registry key to
  // be created when the Sfx
  // is initialized.
  public class RegistryKey : INotifyChanges
  {
    // registry key name
    private string m_keyName = string.Empty;

    // the value to use for the key name
    private string m_valueName = string.Empty;

    // value to assign to the key name
    private object m_value;

    // CREATORS:
    public RegistryKey( string keyName, string valueName, object value )
    {
      // validate params:
      if ( keyName == null )
        throw new System.ArgumentNullException( "keyName", "You must provide the name of the registry key to create." );
      // An empty name is refused like a null one, but with ArgumentException rather than
      // ArgumentNullException.
      if ( keyName.Length == 0 )
        throw new System.ArgumentException( "You must provide the name of the registry key to create.", "keyName" );

      // Null is refused because the type of the stored value decides what kind of registry value
      // is created.
      if ( value == null )
        throw new System.ArgumentNullException( "value", "You must provide a non-null value, as its type dictates the key type." );

      m_keyName = keyName;
      // A null value name keeps the empty default, which stands for the key's default value.
      if ( valueName != null )
        m_valueName = valueName;

      // Only string, int and byte[] are kept as they are. Anything else is stored as its
      // ToString() text, so 5L becomes "5" and true becomes "True".
      if ( value is string || value is int || value is byte[] )
        m_value = value;
      else
        m_value = value.ToString();
    }

    // PROPERTIES:
    // The key name.
    public string KeyName
    {
      set
      {
        // Same checks as the constructor, so KeyName is never null or empty.
        if ( value == null )
          throw new System.ArgumentNullException( "KeyName", "You must provide the name of the registry key to create." );
        if ( value.Length == 0 )
          throw new System.ArgumentException( "You must provide the name of the registry key to create.", "KeyName" );

        m_keyName = value;
        this.OnChanged();
      }
      get
      {
        return m_keyName;
      }
    }

    // Value name should be "" by default, indicating
    // the default key for the given key name.
    public string ValueName
    {
      get
      {
        return m_valueName;
      }

      set
      {
        // The value is stored as given, null included. Only the constructor maps null to the empty
        // string.
        m_valueName = value;
        this.OnChanged();
      }
    }

    // The value to assign to the key name.
    public object Value
    {
      get
      {
        return m_value;
      }

      set
      {
        // validate params:
        if ( value == null )
          throw new System.ArgumentNullException( "Value", "You must provide a non-null value, as its type dictates the key type." );

        // Same conversion as the constructor, so Value is always a string, an int or a byte[].
        if ( value is string || value is int || value is byte[] )
          m_value = value;
        else
          m_value = value.ToString();
        this.OnChanged();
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
      if ( this.ChangedStorage != null )
        this.ChangedStorage( this, new System.EventArgs() );
    }
  }
}
