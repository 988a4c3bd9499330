using System.IO;

namespace Xceed.Utils.Streams
{
  // A stream that works over another one, which PassThroughStream.Find walks through.
  internal interface IPassThroughStream
  {
    Stream InnerStream { get; }
  }

  // A stream that can leave its inner stream open when it is closed.
  internal interface ITransientStream
  {
    /// <summary>
    /// When true, closing the wrapper does not close the inner stream.
    /// </summary>
    bool Transient { get; set; }
  }

  internal delegate void ReadingFromStreamEventHandler( object sender, DataNotifyStreamArgs args );

  internal delegate void WritingToStreamEventHandler( object sender, DataNotifyStreamArgs args );
}
