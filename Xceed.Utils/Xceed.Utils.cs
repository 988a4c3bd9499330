// Xceed.Utils: the maker's shared infrastructure, of which no source came with the first commit.
// One file, compiled into each assembly that uses it as a linked Compile item (never copied).
using System;
using System.ComponentModel;

namespace Xceed.Utils.Licensing
{
  /// <summary>
  /// Read from the first byte of a decoded key; a byte that names no member matches no
  /// ProductVersion.
  /// </summary>
  internal enum LicenseProduct : byte
  {
    XceedZipNET = 1,
    XceedZipNETCF = 2,
    XceedZipNETCEstd2 = 3,
    XceedZipNETSfx = 4,
    XceedFtpNET = 5,
    XceedFtpNETCF = 6,
    XceedSFtpNET = 7,
    XceedRealTimeZipNET = 8,
    XceedRealTimeZipNETCF = 9,
    XceedRealTimeZipSilverlight = 10,
    XceedRealTimeZipPhone = 11,
    XceedUploadSilverlight = 12,
    XceedUploadPhone = 13,
  }

  // A license key is 16 characters of base 32 (dashes ignored) holding 10 bytes:
  // product, major version, minor version, flags (bit 0: trial), a 4-byte serial and a 2-byte check.
  // It is accepted only for a product and version range that AllowedVersions names.
  internal abstract class XceedLicense
  {
    protected XceedLicense()
    {
    }

    /// <summary>
    /// Decodes the key, then accepts it if any entry of AllowedVersions accepts its product,
    /// version and trial flag. The fields are set only on acceptance, so a rejected key leaves the
    /// instance unchanged. Both kinds of failure end in a LicenseException.
    /// </summary>
    public void Initialize( string licenseKey, Type licenserType )
    {
      byte[] data = XceedLicense.Decode( licenseKey );

      // ThrowLicenseException always throws, so the indexing below runs only on a decoded 10-byte
      // array.
      if( data == null )
        Xceed.Utils.Exceptions.ThrowException.ThrowLicenseException( licenserType, this, "The license key is invalid. A valid license key must be set through the Licenser.LicenseKey property." );

      LicenseProduct product = ( LicenseProduct )data[ 0 ];
      VersionNumber version = new VersionNumber( new byte[] { data[ 1 ], data[ 2 ] } );
      // Only bit 0 of the flags byte is read; its other bits are ignored.
      bool isTrial = ( data[ 3 ] & 1 ) != 0;

      foreach( ProductVersion allowed in this.AllowedVersions )
      {
        if( allowed.Accepts( product, version, isTrial ) )
        {
          m_product = product;
          m_versionMajor = data[ 1 ];
          m_versionMinor = data[ 2 ];
          m_isTrial = isTrial;
          m_licenseKey = licenseKey;
          return;
        }
      }

      Xceed.Utils.Exceptions.ThrowException.ThrowLicenseException( licenserType, this, String.Concat( "The license key is not valid for ", this.LicenseeType.FullName, " version ", _XceedVersionInfo.BaseVersion, "." ) );
    }

    public string LicenseKey
    {
      get { return m_licenseKey; }
    }

    public LicenseProduct Product
    {
      get { return m_product; }
    }

    public int VersionMajor
    {
      get { return m_versionMajor; }
    }

    public int VersionMinor
    {
      get { return m_versionMinor; }
    }

    public bool IsTrial
    {
      get { return m_isTrial; }
    }

    protected abstract ProductVersion[] AllowedVersions { get; }

    protected abstract Type LicenseeType { get; }

    /// <summary>
    /// Returns null for a key that is null, is not 16 symbols long once dashes are removed, holds a
    /// character outside the alphabet, or fails the check; otherwise returns the 10 bytes.
    /// </summary>
    private static byte[] Decode( string licenseKey )
    {
      if( licenseKey == null )
        return null;

      // Dashes may appear anywhere and letters may be in either case. Sixteen 5-bit symbols give
      // 80 bits, exactly the 10 bytes.
      string chars = licenseKey.Replace( "-", "" ).ToUpperInvariant();

      if( chars.Length != 16 )
        return null;

      byte[] data = new byte[ 10 ];
      int bits = 0, used = 0, index = 0;

      foreach( char c in chars )
      {
        int value = Base32.IndexOf( c );

        if( value < 0 )
          return null;

        // bits works as a shift register: each symbol adds 5 bits at the bottom, and once 8 or
        // more are unread the top 8 of them form the next byte. Example: after two symbols used is
        // 10, so bits >> 2 yields a byte and 2 bits stay unread. At most 12 bits are ever unread,
        // so older bits shifted off the top of the int are never needed.
        bits = ( bits << 5 ) | value;
        used += 5;

        if( used >= 8 )
        {
          used -= 8;
          // The byte cast drops the bits already emitted. Since 80 is a multiple of 8, exactly 10
          // bytes come out and index never passes the array.
          data[ index++ ] = ( byte )( bits >> used );
        }
      }

      int check = 0x5A17;

      // Each step rotates the 16-bit value left by 5 (the top 5 bits come back through >> 11) and
      // XORs in the next byte; only bytes 0 to 7 feed it.
      for( int i = 0; i < 8; i++ )
        check = ( ( check << 5 ) ^ ( check >> 11 ) ^ data[ i ] ) & 0xFFFF;

      // The stored check is little-endian: byte 8 holds the low half, byte 9 the high half.
      if( ( data[ 8 ] | ( data[ 9 ] << 8 ) ) != check )
        return null;

      return data;
    }

    /// <summary>
    /// 32 symbols, one per 5-bit value: IndexOf gives the value, and -1 rejects the key.
    /// Upper-casing the key first lets lower-case input match.
    /// </summary>
    private const string Base32 = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private string m_licenseKey = String.Empty;
    private LicenseProduct m_product;
    private int m_versionMajor;
    private int m_versionMinor;
    private bool m_isTrial;

    internal class ProductVersion
    {
      /// <summary>
      /// The maximum comes before the minimum in the parameter order; this overload also accepts
      /// trial keys.
      /// </summary>
      public ProductVersion( LicenseProduct product, VersionNumber maxVersion, VersionNumber minVersion )
        : this( product, maxVersion, minVersion, true )
      {
      }

      public ProductVersion( LicenseProduct product, VersionNumber maxVersion, VersionNumber minVersion, bool allowTrial )
      {
        m_product = product;
        m_maxVersion = maxVersion;
        m_minVersion = minVersion;
        m_allowTrial = allowTrial;
      }

      /// <summary>
      /// Both version bounds are inclusive, and a trial key passes only when trials are allowed.
      /// Example: with minimum 3.0 and maximum 3.9, version 3.10 fails, because minors compare as
      /// numbers and 10 &gt; 9.
      /// </summary>
      internal bool Accepts( LicenseProduct product, VersionNumber version, bool isTrial )
      {
        return ( product == m_product )
          && ( version.CompareTo( m_minVersion ) >= 0 )
          && ( version.CompareTo( m_maxVersion ) <= 0 )
          && ( m_allowTrial || !isTrial );
      }

      private LicenseProduct m_product;
      private VersionNumber m_maxVersion;
      private VersionNumber m_minVersion;
      private bool m_allowTrial;
    }

    internal class VersionNumber
    {
      /// <summary>
      /// "3.5" gives 3 and 5; "4" gives 4 and 0. Parts after the second are ignored, and a part
      /// that is not a number makes int.Parse throw.
      /// </summary>
      public VersionNumber( string version )
      {
        string[] parts = version.Split( '.' );
        m_major = int.Parse( parts[ 0 ] );
        m_minor = ( parts.Length > 1 ) ? int.Parse( parts[ 1 ] ) : 0;
      }

      public VersionNumber( byte[] version )
      {
        m_major = version[ 0 ];
        m_minor = ( version.Length > 1 ) ? version[ 1 ] : 0;
      }

      public int CompareTo( VersionNumber other )
      {
        // Majors decide first; minors are compared only when the majors are equal.
        return ( m_major != other.m_major ) ? m_major.CompareTo( other.m_major ) : m_minor.CompareTo( other.m_minor );
      }

      private int m_major;
      private int m_minor;
    }
  }
}

namespace Xceed.Utils.Exceptions
{
  internal static class ThrowException
  {
    /// <summary>
    /// Always throws, but its return type is void, so the compiler still treats the caller's next
    /// lines as reachable.
    /// </summary>
    public static void ThrowLicenseException( Type type, object instance, string message )
    {
      throw new LicenseException( type, instance, message );
    }

    public static void ThrowArgumentException( string message, string paramName, Exception innerException )
    {
      throw new ArgumentException( message, paramName, innerException );
    }

    public static void ThrowArgumentOutOfRangeException( string paramName, object actualValue, string message )
    {
      throw new ArgumentOutOfRangeException( paramName, actualValue, message );
    }
  }

  internal static class ExceptionFilter
  {
    // The exceptions that the libraries let through to their callers as they are;
    // any other exception is wrapped into the library's own exception type.
    public static bool IsPublicException( Exception exception )
    {
      // The is tests also let through derived types, such as ArgumentNullException and
      // ArgumentOutOfRangeException (from ArgumentException) and ObjectDisposedException (from
      // InvalidOperationException).
      return ( exception is LicenseException )
        || ( exception is ArgumentException )
        || ( exception is InvalidOperationException )
        || ( exception is NotSupportedException )
        || ( exception is OutOfMemoryException )
        || ( exception is System.Threading.ThreadAbortException );
    }
  }
}

namespace Xceed.Utils.Files
{
  internal static class FileMatching
  {
    // Matches a name against a mask where '*' stands for any run of characters and '?' for any one character.
    public static bool MatchName( string name, string mask, bool caseSensitive )
    {
      // "*.*" becomes "*" so that names without a dot match it too.
      if( mask == "*.*" )
        mask = "*";

      // starMask is the last '*' met in the mask (-1 for none) and starName is where the text that
      // star covers ends. On a mismatch the star is stretched by one character and matching
      // restarts after it.
      int n = 0, m = 0, starMask = -1, starName = 0;

      while( n < name.Length )
      {
        if( ( m < mask.Length ) && ( mask[ m ] == '*' ) )
        {
          starMask = m++;
          starName = n;
        }
        else if( ( m < mask.Length ) && ( ( mask[ m ] == '?' ) || FileMatching.SameChar( mask[ m ], name[ n ], caseSensitive ) ) )
        {
          m++;
          n++;
        }
        else if( starMask >= 0 )
        {
          // Example: name "ab.txt", mask "*.txt": the star first covers nothing, then 'a' and 'b'
          // each fail against '.', and starName moves on until the star covers "ab" and ".txt"
          // matches the rest.
          m = starMask + 1;
          n = ++starName;
        }
        else
        {
          return false;
        }
      }

      // The name is used up, so the match holds only if what remains of the mask is stars. An
      // empty name therefore matches only an empty mask or a mask of stars.
      while( ( m < mask.Length ) && ( mask[ m ] == '*' ) )
        m++;

      return ( m == mask.Length );
    }

    private static bool SameChar( char a, char b, bool caseSensitive )
    {
      // The case-insensitive test upper-cases each char with the invariant culture, one char at a
      // time.
      return caseSensitive ? ( a == b ) : ( char.ToUpperInvariant( a ) == char.ToUpperInvariant( b ) );
    }
  }
}

namespace Xceed.Utils.Strings
{
  internal static class StringCheck
  {
    public static string ReplaceNull( this string value )
    {
      return value ?? string.Empty;
    }
  }
}

namespace Xceed.Utils.Streams
{
  using System.IO;

  // Raised when a stream that notifies its owner is closed. The arguments may be a derived type.
  internal delegate void ClosingStreamEventHandler( object sender, EventArgs e );

  // A view of part of an inner stream: 'offset' is where the window starts in the inner stream,
  // a negative 'length' leaves the window open to the end of the inner stream.
  internal class WindowStream : Stream
  {
    /// <summary>
    /// On an inner stream that cannot seek the window starts at 0, and its position counts from
    /// there.
    /// </summary>
    public WindowStream( Stream innerStream )
      : this( innerStream, innerStream.CanSeek ? innerStream.Position : 0, -1 )
    {
    }

    // A window of 'length' bytes from the inner stream's current position (ZipReader's use).
    public WindowStream( Stream innerStream, long length )
      : this( innerStream, innerStream.CanSeek ? innerStream.Position : 0, length )
    {
    }

    public WindowStream( Stream innerStream, long offset, long length )
    {
      m_innerStream = innerStream;
      m_offset = offset;
      m_length = length;
    }

    public override bool CanRead
    {
      get { return m_innerStream.CanRead; }
    }

    public override bool CanWrite
    {
      get { return m_innerStream.CanWrite; }
    }

    public override bool CanSeek
    {
      get { return m_innerStream.CanSeek; }
    }

    public override long Length
    {
      // An open window reaches the inner stream's current end, so its length follows the inner
      // stream as it grows.
      get { return ( m_length < 0 ) ? m_innerStream.Length - m_offset : m_length; }
    }

    public override long Position
    {
      get { return m_position; }
      set { this.Seek( value, SeekOrigin.Begin ); }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      // Limits the read to what remains; Math.Max gives 0 when the position is past a fixed
      // window's end, so Read returns 0 there. The cast cannot overflow, since the minimum is at
      // most count.
      if( m_length >= 0 )
        count = ( int )Math.Min( count, Math.Max( 0, m_length - m_position ) );

      if( count == 0 )
        return 0;

      // Other users may have moved the inner stream, so it is placed at offset plus window
      // position before each read or write.
      this.SyncInnerPosition();

      int read = m_innerStream.Read( buffer, offset, count );
      m_position += read;
      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      this.SyncInnerPosition();

      m_innerStream.Write( buffer, offset, count );
      m_position += count;
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      if( !m_innerStream.CanSeek )
        throw new NotSupportedException( "The inner stream does not support seeking." );

      // Example: in a 100-byte window, Seek(-10, End) gives 90. Only a negative result is refused;
      // a position past the end is allowed.
      if( origin == SeekOrigin.Current )
        offset += m_position;
      else if( origin == SeekOrigin.End )
        offset += this.Length;

      if( offset < 0 )
        throw new IOException( "An attempt was made to move the position before the beginning of the window." );

      m_position = offset;
      return m_position;
    }

    public override void SetLength( long value )
    {
      // The window's length maps to an inner length of offset + value; an open window stays open.
      m_innerStream.SetLength( m_offset + value );

      if( m_length >= 0 )
        m_length = value;
    }

    public override void Flush()
    {
      m_innerStream.Flush();
    }

    protected override void Dispose( bool disposing )
    {
      // The window owns its inner stream and closes it with itself.
      if( disposing )
        m_innerStream.Close();

      base.Dispose( disposing );
    }

    private void SyncInnerPosition()
    {
      // When the inner stream cannot seek, nothing is moved, and reads and writes rely on the
      // inner stream already being at the right place.
      if( m_innerStream.CanSeek && ( m_innerStream.Position != m_offset + m_position ) )
        m_innerStream.Position = m_offset + m_position;
    }

    private Stream m_innerStream;
    private long m_offset;
    private long m_length;
    private long m_position;
  }

  // Hands reads or writes on to an inner stream that it does not own: closing it leaves
  // the inner stream open and tells the owner through ClosingStream.
  internal class MemoryHandlerStream : Stream
  {
    public MemoryHandlerStream( Stream innerStream, bool canRead, bool canWrite )
    {
      m_innerStream = innerStream;
      m_canRead = canRead;
      m_canWrite = canWrite;
    }

    public event ClosingStreamEventHandler ClosingStream;

    public override bool CanRead
    {
      // After closing, CanRead and CanWrite turn false, so Read and Write then throw
      // NotSupportedException.
      get { return m_canRead && !m_closed && m_innerStream.CanRead; }
    }

    public override bool CanWrite
    {
      get { return m_canWrite && !m_closed && m_innerStream.CanWrite; }
    }

    public override bool CanSeek
    {
      get { return !m_closed && m_innerStream.CanSeek; }
    }

    public override long Length
    {
      get { return m_innerStream.Length; }
    }

    public override long Position
    {
      get { return m_innerStream.Position; }
      set { m_innerStream.Position = value; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( !this.CanRead )
        throw new NotSupportedException( "The stream does not support reading." );

      return m_innerStream.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      if( !this.CanWrite )
        throw new NotSupportedException( "The stream does not support writing." );

      m_innerStream.Write( buffer, offset, count );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      return m_innerStream.Seek( offset, origin );
    }

    // Also on a read stream: XceedSfxPrefix cuts a module's configuration off the stream it reads.
    public override void SetLength( long value )
    {
      m_innerStream.SetLength( value );
    }

    public override void Flush()
    {
      if( m_canWrite && !m_closed )
        m_innerStream.Flush();
    }

    protected override void Dispose( bool disposing )
    {
      // The closing work runs once, however often Dispose is called. Flush comes before m_closed
      // is set because Flush does nothing once closed; the inner stream itself is left open.
      if( !m_closed )
      {
        this.Flush();
        m_closed = true;

        // The handler is copied to a local so that a subscriber removed between the test and the
        // call cannot lead to a call through null.
        ClosingStreamEventHandler handler = this.ClosingStream;
        if( handler != null )
          handler( this, EventArgs.Empty );
      }

      base.Dispose( disposing );
    }

    private Stream m_innerStream;
    private bool m_canRead;
    private bool m_canWrite;
    private bool m_closed;
  }
}
