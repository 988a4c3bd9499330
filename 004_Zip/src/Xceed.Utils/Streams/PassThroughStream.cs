/*
 * Walks a chain of wrapping streams through their IPassThroughStream inner streams and returns the
 * first one of type T, or null when the chain ends without one.
 */
using System.IO;

namespace Xceed.Utils.Streams
{
  internal class PassThroughStream
  {
    public static T Find<T>( Stream stream ) where T : class
    {
      T foundStream = null;

      while( stream != null && ( foundStream = stream as T ) == null )
      {
        IPassThroughStream passThroughStream = ( stream as IPassThroughStream );
        if( passThroughStream != null )
        {
          stream = passThroughStream.InnerStream;
        }
        else 
        {
          stream = null;
        }
      }

      return foundStream;
    }
  }
}
