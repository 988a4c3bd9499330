namespace Xceed.Zip.Sfx
{
  // The strings of the self-extractor's dialogs, in the order of DialogStringList.
  public enum DialogStrings
  {
    /// <summary>
    /// Values index DefaultDialogStrings, so a new value needs a matching default.
    /// </summary>
    ProgressBar = 0,
    Title = 1,
    CurrentFolder = 2
  }
}
