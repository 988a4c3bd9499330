using System;

namespace Xceed.Utils.Dates
{
  /// <summary>
  /// DOS packed format. The date holds day in bits 0-4, month in bits 5-8 and years since 1980 in
  /// bits 9-15. The time holds seconds/2 in bits 0-4, minutes in bits 5-10 and hours in bits 11-15.
  /// </summary>
  internal sealed class Dates
  {
    private const ushort DayMask = 0x1F;
    private const ushort MonthMask = 0x1E0;
    private const ushort YearMask = 0xFE00;
    private const ushort SecondsMask = 0x1F;
    private const ushort MinutesMask = 0x7E0;
    private const ushort HoursMask = 0xF800;

    /// <summary>
    /// 33 is (1 &lt;&lt; 5) | 1: month 1, day 1, year offset 0, which is 1 January 1980.
    /// </summary>
    public const ushort DosDateMinValue = 33;
    public const ushort DosTimeMinValue = 0;

    // Convert from the DOS 32-bit date and time to the Standard .NET Date.
    static public DateTime FromDosDateTime( ushort dosDate, ushort dosTime )
    {
      checked
      {
        int day = (dosDate & DayMask);
        int month = (dosDate & MonthMask) >> 5;
        int year = ((dosDate & YearMask) >> 9) + 1980;
        int hour = (dosTime & HoursMask) >> 11;
        int min = (dosTime & MinutesMask) >> 5;
        // Seconds are stored halved, so odd seconds are lost on the way in; for example, 37 is
        // stored as 18 and read back as 36.
        int sec = ((dosTime & SecondsMask) * 2);

        // Field values DateTime cannot represent, such as day 0 or month 13, throw
        // ArgumentOutOfRangeException.
        return new DateTime( year, month, day, hour, min, sec );
      }
    }

    // Convert from the Standard .NET Date to the DOS 32-bit date and time.
    static public void ToDosDateTime( DateTime dateTime, out ushort dosDate, out ushort dosTime )
    {
      checked
      {
        // The DOS date format cannot handle dates below 1980, 
        // so return the minimum allowed date and time
        if( dateTime.Year < 1980 )
        {
          dosDate = DosDateMinValue;
          dosTime = DosTimeMinValue;
          return;
        }

        dosDate = 0;
        dosTime = 0;

        // The year offset has 7 bits. For year 2108, 128 << 9 exceeds ushort, so the checked cast
        // throws OverflowException.
        dosDate |= (ushort)( ( dateTime.Year - 1980 ) << 9 );
        dosDate |= (ushort)( dateTime.Month << 5 );
        dosDate |= (ushort)dateTime.Day;

        dosTime |= (ushort)( dateTime.Hour << 11 );
        dosTime |= (ushort)( dateTime.Minute << 5 );
        dosTime |= (ushort)( dateTime.Second / 2 );
      }
    }

    // Convert from the unix 32-bit date and time to the Standard .NET Date.
    static public DateTime FromUnixDateTime( uint unixDateTime )
    {
      // From unix to 100 nanosecond intervals needed by .NET, 
      // then add the time to convert from FromFileTimeUTC to FromFileTime value.
      return DateTime.FromFileTime( ( (long)unixDateTime * 10000000 ) + 116444736000000000 );
    }

    // Convert from the Standard .NET Date to the unix 32-bit date and time.
    static public uint ToUnixDateTime( DateTime dateTime )
    {
      // Returns seconds since 1970-01-01 UTC. ToFileTime treats a value not marked UTC as local
      // time.
      long lLongDateTime;

      try
      {
        lLongDateTime = dateTime.ToFileTime();
      }
      catch( System.ArgumentOutOfRangeException )
      {
        // Dates before 1601 UTC cannot become a file time; treating them as 0 makes the check
        // below return 0.
        lLongDateTime = 0;
      }

      // Set some limits values if the calculated value is too low
      if( lLongDateTime < 116444736000000000 )
      {
        return 0;
      }

      // Subtract the time to convert from FromFileTime to FromFileTimeUTC value.
      lLongDateTime = checked( lLongDateTime - 116444736000000000 );

      // From 100 nanosecond intervals needed by .NET to unix.
      lLongDateTime /= 10000000;

      // Only the low 32 bits are kept, so times past 2106 wrap around.
      return ( (uint)( lLongDateTime & 0xFFFFFFFF ) );
    }
  }
}
