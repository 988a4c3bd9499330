using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  // Hands every call to its inner stream, but leaves the inner stream open (flushed) when closed.
  internal class TransientStream : NotifyStream
  {
    public TransientStream( Stream inner )
      : base( inner, null )
    {
      this.Transient = true;
    }

    protected override void Dispose( bool disposing )
    {
      Stream inner = this.InnerStream;

      // Flushes first, because base.Dispose drops the inner reference and, being transient, never
      // closes the inner stream.
      if( disposing && ( inner != null ) && inner.CanWrite )
        inner.Flush();

      base.Dispose( disposing );
    }
  }
}
