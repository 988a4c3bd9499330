namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// The exception thrown when a binary is not recognized as a self-extractor module.
  /// </summary>
  public class InvalidSfxModuleException : ZipException
  {
    private const string m_defaultMessage = "The binary could was not recognized as an Xceed SFX binary.";

    /// <summary>
    /// Uses the fixed default message. Catching ZipException also catches this type.
    /// </summary>
    public InvalidSfxModuleException()
      : base( m_defaultMessage )
    {
    }

    public InvalidSfxModuleException( string message )
      : base( message )
    {
    }
  } //Class
} //Namespace
