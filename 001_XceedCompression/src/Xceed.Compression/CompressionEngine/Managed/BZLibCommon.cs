#region Namespaces
using System;
using System.Diagnostics;
#endregion

namespace Xceed.Compression.CompressionEngine.Managed
{
  /// <summary>
  /// The bzip2 trace output and internal assertions (bzlib_private.h).
  /// </summary>
  internal static class BZLibCommon
  {
    internal static void VPrintf( string format, params object[] args )
    {
      Console.Error.Write( String.Format( format, args ) );
    }

    /// <summary>
    /// Checked in every build; a failure throws CompressionInternalException carrying the numeric
    /// code in its message.
    /// </summary>
    internal static void AssertH( bool condition, int errorCode )
    {
      if( !condition )
        throw new CompressionInternalException( new InvalidOperationException( "bzip2 internal error " + errorCode + "." ) );
    }

    // Checked only in a BZ_DEBUG build, as in bzip2.
    [Conditional( "BZ_DEBUG" )]
    internal static void AssertD( bool condition, string message )
    {
      // Without BZ_DEBUG the call and its argument evaluation are removed entirely, so conditions
      // passed here must have no side effects.
      if( !condition )
        throw new CompressionInternalException( new InvalidOperationException( message ) );
    }
  }
}
