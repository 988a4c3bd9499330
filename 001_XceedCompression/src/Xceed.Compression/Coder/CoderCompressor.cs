using System;

namespace Xceed.Compression.Coder
{
  // Runs a coder under the push API of Compressor: each call encodes the bytes it is given and returns
  // what the coder has written so far; the call with endOfData finishes the stream.
  public abstract class CoderCompressor : Compressor
  {
    protected abstract object CreateCoder();

    // Called once, before the first bytes are encoded: sets the coder's properties and writes any header.
    protected virtual void OnCoding()
    {
    }

    public override Int32 Compress( Byte[] buffer, Int32 offset, Int32 count, Boolean endOfData, out Byte[] compressed )
    {
      if( !m_coding )
      {
        m_coding = true;
        OnCoding();
      }

      ( ( IEncoder )Encoder ).Encode( OutputStream, buffer, offset, count, endOfData );

      compressed = OutputStream.ToArray();
      OutputStream.SetLength( 0 );

      return compressed.Length;
    }

    protected CoderOutputStream OutputStream
    {
      get
      {
        if( m_outputStream == null )
          m_outputStream = new CoderOutputStream( 0 );

        return m_outputStream;
      }
    }

    protected object Encoder
    {
      get
      {
        if( m_encoder == null )
          m_encoder = CreateCoder();

        return m_encoder;
      }
    }

    private CoderOutputStream m_outputStream;
    private object m_encoder;
    private bool m_coding;
  }
}
