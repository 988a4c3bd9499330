/*
 * Holds version constants as strings and byte arrays; the licensing code reads BaseVersion and
 * DMSMinVersion.
 */
#pragma warning disable 1591

class _XceedVersionInfo
{
  public const string BaseVersion = "6.1";
  public const string Version = "6.1.17054.11370";
  public static readonly byte[] DMSMinVersion = { 6, 1 };
  public static readonly byte[] UploadLatestVersion = { 3, 1 };
  public static readonly byte[] UploadMinVersion = { 3, 1 };
}
