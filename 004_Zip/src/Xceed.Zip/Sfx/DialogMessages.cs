namespace Xceed.Zip.Sfx
{
  // The messages of the self-extractor, in the order of DialogMessageList.
  public enum DialogMessages
  {
    Success = 0,
    Error = 1,
    ErrorCreatingFolder = 2,
    Introduction = 3,
    /// <summary>
    /// License is empty by default, which hides the license dialog.
    /// </summary>
    License = 4,
    DestinationFolder = 5,
    Password = 6,
    InsertLastDisk = 7,
    InsertDisk = 8,
    AbortUnzip = 9,
    CreateFolder = 10,
    Overwrite = 11,
    Progress = 12
  }
}
