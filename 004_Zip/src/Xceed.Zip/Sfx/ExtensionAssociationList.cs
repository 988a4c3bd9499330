using System;

namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// A collection of ExtensionAssociation values.
  /// </summary>
  public class ExtensionAssociationList : NotifyListBase
  {
    #region constructor

    internal ExtensionAssociationList()
      : base()
    {
    }

    internal ExtensionAssociationList( ExtensionAssociationList template )
      : base( template )
    {
    }

    #endregion

    #region public method

    /// <summary>
    /// Determines whether the given ExtensionAssociation value exists in the list.
    /// </summary>
    /// <param name="value">The ExtensionAssociation object to check.</param>
    /// <returns>Returns true if the ExtensionAssociation is in the list. Otherwise, false.</returns>
    public bool Contains( ExtensionAssociation value )
    {
      return this.ListContains( value );
    }

    /// <summary>
    /// Returns the index of the specified ExtensionAssociation object. Returns -1 if the ExtensionAssociation object is not in the list.
    /// </summary>
    /// <param name="value">The ExtensionAssociation object to check.</param>
    /// <returns>Return the index of the given ExtensionAssociation. If the given ExtensionAssociation does not exist in the list, the method return -1.</returns>
    public int IndexOf( ExtensionAssociation value )
    {
      return this.ListIndexOf( value );
    }

    /// <summary>
    /// Gets the ExtensionAssociation object stored at the specified index in the list.
    /// </summary>
    public new ExtensionAssociation this[int index]
    {
      // There is only a getter, so replacing an entry takes RemoveAt followed by Insert.
      get
      {
        return (ExtensionAssociation)this.ListGetItem( index );
      }
    }

    /// <summary>
    /// Removes the associated ExtensionAssociation at a specific index.
    /// </summary>
    public new void RemoveAt( int index )
    {
      this.ListRemoveAt( index );
    }

    /// <summary>
    /// Inserts a ExtensionAssociation object into the list at a specified index.
    /// </summary>
    public void Insert( int index, ExtensionAssociation value )
    {
      this.ListInsert( index, value );
    }

    /// <summary>
    /// Removes a ExtensionAssociation object from the list.
    /// </summary>
    public void Remove( ExtensionAssociation value )
    {
      this.ListRemove( value );
    }

    /// <summary>
    /// Removes all objects from the list.
    /// </summary>
    public new void Clear()
    {
      this.ListClear();
    }

    /// <summary>
    /// Adds a new ExtensionAssociation to the list.
    /// </summary>
    public int Add( ExtensionAssociation value )
    {
      return this.ListAdd( value );
    }

    /// <summary>
    /// Adds a new ExtensionAssociation to the list.
    /// </summary>
    public int Add( string extension, string application, string description )
    {
      // Extension, application and description must not contain '|'. The configuration stores them
      // as one '|'-separated line, and reading expects exactly three parts.
      return this.ListAdd( new ExtensionAssociation( extension, application, description ) );
    }

    /// <summary>
    /// Adds a ExtensionAssociation array to the list.
    /// </summary>
    public void AddRange( ExtensionAssociation[] values )
    {
      // Elements are added one at a time, so a rejected element leaves the earlier ones in the
      // list. A null array throws on the foreach.
      foreach( ExtensionAssociation value in values )
      {
        this.Add( value );
      }
    }

    #endregion

    #region Overrided Methods

    /// <summary>
    /// Unlike the caption and message lists, this list grows and shrinks.
    /// </summary>
    public override bool IsFixedSize
    {
      get
      {
        return false;
      }
    }

    public override bool IsReadOnly
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Rejects values of any other type added through the untyped members of the base list.
    /// </summary>
    protected override void OnValidate( object value )
    {
      base.OnValidate( value );

      if( !( value is ExtensionAssociation ) )
      {
        throw new ArgumentException( "Only ExtensionAssociation types can be added to a ExtensionAssociationList.", "value" );
      }
    }
    #endregion Overrided Methods

  } //Class
} //Namespace
