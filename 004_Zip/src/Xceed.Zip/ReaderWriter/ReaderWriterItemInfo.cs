/*
 * An ItemHeader for items that ZipReader and ZipWriter handle in one pass. Both constructors set
 * Streaming, so extra fields read from local headers are applied. A static list, filled once by
 * the static constructor, holds one prototype of each extra field these items support.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
  // The item header as ZipReader and ZipWriter see it: a streamed item, read or written in one pass.
  internal class ReaderWriterItemInfo : ItemHeader
  {
    static ReaderWriterItemInfo()
    {
      mg_availableExtraHeaders.Add( new UnicodeExtraHeader() );
      mg_availableExtraHeaders.Add( new FileTimesExtraHeader() );
      mg_availableExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
      mg_availableExtraHeaders.Add( new Zip64ExtraHeader() );
      mg_availableExtraHeaders.Add( new AesExtraHeader() );
      mg_availableExtraHeaders.Add( new UTF8FilenameExtraHeader() );
      mg_availableExtraHeaders.Add( new UTF8CommentExtraHeader() );
    }

    public ReaderWriterItemInfo( ExtraHeaderList extraHeaders )
      : base( string.Empty, extraHeaders )
    {
      this.Streaming = true;
    }

    public ReaderWriterItemInfo( ZipItemLocalHeader zipItemLocalHeader )
      : base( zipItemLocalHeader.FileName )
    {
      this.Streaming = true;
    }

    /// <summary>
    /// Returns the same shared list each time, so a change made through it affects every caller.
    /// </summary>
    public static ExtraHeaderList AvailableExtraHeaders
    {
      get
      {
        return mg_availableExtraHeaders;
      }
    }

    private static ExtraHeaderList mg_availableExtraHeaders = new ExtraHeaderList();
  }
}
