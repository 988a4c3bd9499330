namespace Xceed.Compression
{
  public enum CompressionLevel
  {
    NoCompression = 0,
    Lowest = 1,
    Normal = 6,
    Highest = 9
  }

  // The zip method ids. A method plus 1000 selects the "unsafe" (7-Zip coder) variant where one exists.
  public enum CompressionMethod
  {
    Stored = 0,
    Deflated = 8,
    Deflated64 = 9,
    BZip2 = 12,
    LZMA = 14,
    BWT = 21,
    PPMd = 98
  }

  internal enum FeatureID
  {
    Deflate64,
    BWT_BZip2,
    PPMd,
    LZMA
  }
}
