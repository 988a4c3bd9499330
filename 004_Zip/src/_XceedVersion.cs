/*
 * Holds build version strings and minimum and latest version values as two-byte arrays.
 */
using System;

class _XceedVersionInfo
{
  public const string BaseVersion = "6.1";
  public const string Version = "6.1.17054.11370";

  public static readonly byte[] DMSMinVersion = new byte[] { 6, 1 };
  public static readonly byte[] UploadLatestVersion = new byte[] { 3, 1 };
  public static readonly byte[] UploadMinVersion = new byte[] { 3, 1 };
}
