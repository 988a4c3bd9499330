/*
 * Lists the placeholder tokens callers may write as public constants in angle brackets, each
 * paired with an internal ...ForSfx constant holding the short token used for the SFX module.
 */
namespace Xceed.Zip.Sfx
{
  /// <summary>
  /// Only constants are declared, so the class is used by name rather than through instances.
  /// </summary>
  public sealed class Variables
  {
    /// <summary>
    /// Each public constant is kept next to its ...ForSfx partner; the pairing is by name and
    /// position only.
    /// </summary>
    public const string ErrorNumber = "<ErrorNumber>";
    internal const string ErrorNumberForSfx = "%e";

    public const string DiskNumber = "<DiskNumber>";
    internal const string DiskNumberForSfx = "%n";

    public const string DestinationFile = "<DestinationFile>";
    internal const string DestinationFileForSfx = "%f";

    public const string DestinationFolder = "<DestinationFolder>";
    internal const string DestinationFolderForSfx = "%d";

    public const string SfxFolder = "<SfxFolder>";
    internal const string SfxFolderForSfx = "%e";

    public const string WindowsFolder = "<WindowsFolder>";
    internal const string WindowsFolderForSfx = "%w";

    public const string SystemFolder = "<SystemFolder>";
    internal const string SystemFolderForSfx = "%s";

    public const string TempFolder = "<TempFolder>";
    internal const string TempFolderForSfx = "%t";

    public const string RandomFolder = "<RandomFolder>";
    internal const string RandomFolderForSfx = "%r";

    public const string ProgramFilesFolder = "<ProgramFilesFolder>";
    internal const string ProgramFilesFolderForSfx = "%p";

    public const string SystemDrive = "<SystemDrive>";
    internal const string SystemDriveForSfx = "%v";
  }
}
