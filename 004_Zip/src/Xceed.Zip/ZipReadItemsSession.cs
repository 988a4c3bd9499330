/*
 * A ReadItemsSession with extra public fields for reading zip items: a BinaryReader, the
 * EndHeader, first-header disk and offset, plus NonameFolder, NonameIndex and NumHeadersRead.
 */
using Xceed.Utils.Factories;
using Xceed.Utils.Storage;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Strings;

namespace Xceed.Zip
{
  internal class ZipReadItemsSession : ReadItemsSession
  {
    public BinaryReader BinaryReader;
    public EndHeader EndHeader;
    public uint FirstHeaderDisk;
    public long FirstHeaderOffset;

    public string NonameFolder;
    public int NonameIndex;
    public ulong NumHeadersRead;
  }
}
