using System;

namespace Xceed.Compression.LZMA
{
  // What comes before the LZMA data. Zip items (PKWARE APPNOTE 5.8.8) carry the LZMA version and the
  // properties size, then the 5 property bytes: the names the zip readers and writers use all mean that.
  [Flags]
  public enum LZMAHeaderType
  {
    // No header: the properties are given apart (WriteLZMAProperties / SetLZMAProperties).
    None = 0,
    Properties = 1,
    Zip = 3,
    Standard = Zip,
    RAW = Zip,
    RawBytes = Zip
  }
}
