namespace Xceed.Zip.Sfx
{
  // The buttons of the self-extractor's dialogs, in the order of ButtonCaptionList and of the configuration.
  public enum Buttons
  {
    Ok = 0,
    Cancel = 1,
    Abort = 2,
    Skip = 3,
    AlwaysSkip = 4,
    Yes = 5,
    No = 6,
    All = 7,
    None = 8,
    Continue = 9,
    Exit = 10,
    /// <summary>
    /// Agree and Refuse are written apart from the 0 to 10 caption loop.
    /// </summary>
    Agree = 11,
    Refuse = 12
  }
}
