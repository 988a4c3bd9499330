namespace Xceed.Zip.Sfx
{
  // What the self-extractor does when a file it unzips already exists (stored as a word from 0 to 3).
  public enum ExistingFileBehavior
  {
    AskUser = 0,
    Skip = 1,
    Overwrite = 2,
    /// <summary>
    /// Reading a configuration rejects any stored value above this one.
    /// </summary>
    OverwriteOlderOnly = 3
  }
}
