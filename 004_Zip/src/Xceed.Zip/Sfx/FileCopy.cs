using System;
using Xceed.Zip;

namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// A class that associates a source and a destination path.
  /// </summary>
  public class FileCopy : INotifyChanges
  {
    #region contructor

    /// <summary>
    /// Initializes a new instance of the FileCopy class.
    /// </summary>
    /// <param name="sourceFileName">The name of the source file to copy.</param>
    /// <param name="destinationFileName">The name to use to copy the source file.</param>
    public FileCopy( string sourceFileName, string destinationFileName )
    {
      // Fields are assigned directly here so that construction raises no Changed event. Null
      // arguments are stored as null and replace the string.Empty defaults.
      m_sourceFileName = sourceFileName;
      m_destFileName = destinationFileName;
    }

    #endregion

    #region public properties

    /// <summary>
    /// Gets or sets the name of the file to copy.
    /// </summary>
    public string SourceFileName
    {
      get
      {
        return m_sourceFileName;
      }
      set
      {
        m_sourceFileName = value;
        this.OnChanged();
      }
    }

    /// <summary>
    /// Gets or sets the name to use to copy the source file.
    /// </summary>
    public string DestinationFileName
    {
      get
      {
        return m_destFileName;
      }
      set
      {
        m_destFileName = value;
        this.OnChanged();
      }
    }

    #endregion

    #region Private members
    ChangedEventHandler ChangedStorage;
    private string m_sourceFileName = string.Empty;
    private string m_destFileName = string.Empty;
    #endregion Private members

    #region Explicit implementation

    /// <summary>
    /// Explicit implementation: subscribing requires casting to INotifyChanges. Handlers are stored
    /// in ChangedStorage and raised by OnChanged after every property set.
    /// </summary>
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
    /// The sender is this FileCopy. The handler list is checked for null first, because raising an
    /// event with no subscribers would throw.
    /// </summary>
    private void OnChanged()
    {
      if( ChangedStorage != null )
        ChangedStorage( this, new EventArgs() );
    }
    #endregion private method

  } //Class
} //Namespace
