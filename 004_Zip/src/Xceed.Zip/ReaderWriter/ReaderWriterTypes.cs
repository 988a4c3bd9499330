using Xceed.FileSystem.Threading;

namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// Steps the reader moves through. INTIALIZE_ZIP_READER means the next call reads a new
  /// signature. IDLE is set only after ReadEndHeader has read the end header.
  /// </summary>
  internal enum ZipReaderState
  {
    INTIALIZE_ZIP_READER,
    READ_LOCAL_HEADER,
    READING_DATA,
    READ_DATA_DESCRIPTOR,
    READ_CENTRAL_HEADER,
    READ_ZIP64_ENDHEADER,
    READ_ZIP64_ENDHEADER_LOCATOR,
    READ_ENDHEADER,
    IDLE
  }

  internal enum ZipWriterState
  {
    ACQUIRE_LOCAL_HEADER,
    WRITE_LOCAL_HEADER,
    WRITE_DATA,
    WRITE_DATA_DESCRIPTOR,
    WRITE_CENTRAL_DIRECTORY
  }

  internal enum ZipSignatureType
  {
    LocalHeader,
    DataDescriptor,
    CentralHeader,
    Zip64EndHeader,
    Zip64EndHeaderLocator,
    EndHeader
  }

  // Called on a background thread to hand a queued item's data to the writer; returns true once all the data is written.
  public delegate bool ZipItemDataProvider( ZipWriter zipWriter, ZipItemLocalHeader zipItemLocalHeader, object userData, IMultiThreadWriteItemData itemData );
}
