using System;
using System.Globalization;

namespace QuadeRex;

public static class DateTimeHelpers
{
   public static DateTime Min( DateTime a, DateTime b ) => a <= b ? a : b;

   public static DateTime Max( DateTime a, DateTime b ) => a >= b ? a : b;

   public static bool IsWeekday( this DateTime dt ) => dt.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

   //
   // The date itself when it is a weekday, else the Friday before it.
   //

   public static DateTime PreviousWeekday( this DateTime dt )
   {
      while( !dt.IsWeekday( ) )
         dt = dt.AddDays( -1 );
      return dt;
   }

   //
   // The first and the last second of the day.
   //

   public static DateTime StartOfDay( this DateTime dt ) => dt.Date;

   public static DateTime EndOfDay( this DateTime dt ) => dt.Date.AddDays( 1 ).AddSeconds( -1 );

   //
   // Rounds down (Floor) or up (Ceil) to a multiple of the span.
   //

   public static DateTime Floor( this DateTime dt, TimeSpan span )
   {
      return new DateTime( dt.Ticks - dt.Ticks % span.Ticks, dt.Kind );
   }

   public static DateTime Ceil( this DateTime dt, TimeSpan span )
   {
      long rest = dt.Ticks % span.Ticks;

      return rest == 0 ? dt : new DateTime( dt.Ticks - rest + span.Ticks, dt.Kind );
   }

   public static DateTime NormalizeWeekly( DateTime dt, DayOfWeek weekStartDay )
   {
      int delta = dt.DayOfWeek - weekStartDay;

      if ( delta < 0 )
         delta += 7;

      return dt.Date.AddDays( -delta );
   }

   public static DateTime NormalizeMonthly( DateTime dt ) => new( dt.Year, dt.Month, 1 );

   public static DateTime NormalizeQuarterly( DateTime dt ) => new( dt.Year, dt.Month - (dt.Month - 1) % 3, 1 );

   public static DateTime NormalizeYearly( DateTime dt ) => new( dt.Year, 1, 1 );

   //
   // Parses a date in the current culture; null when it is not one.
   //

   public static DateTime? ParseDate( string s )
   {
      return DateTime.TryParse( s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime dt ) ? dt : null;
   }

   public static string ToLoggingString( this DateTime dt ) => ToLoggingString( (DateTimeOffset) dt );

   public static string ToLoggingString( this DateTimeOffset dt )
   {
      return dt.Offset < TimeSpan.Zero
         ? string.Format( __negativeOffsetFormatString, dt, dt.Offset )
         : string.Format( __positiveOffsetFormatString, dt, dt.Offset );
   }

   private const string __positiveOffsetFormatString = @"{0:yyyy-MM-dd HH:mm:ss.fff} UTC(+{1:hhmm})";
   private const string __negativeOffsetFormatString = @"{0:yyyy-MM-dd HH:mm:ss.fff} UTC(-{1:hhmm})";
}
