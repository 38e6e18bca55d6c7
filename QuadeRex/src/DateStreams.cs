/*
 * DateStream implementations that each map a DateTime onto a grid of points: Normalize snaps a
 * value onto the grid, and Next and Previous step by one period. The daily stream keeps only
 * chosen weekdays, the intraday stream uses buckets of a given number of minutes, the monthly and
 * quarterly streams use the first day of the period, and the seasonal weekly stream puts points on
 * the same month and day every year.
 */
using System;

namespace QuadeRex;

public class DailyDateStream : DateStream
{
   public DailyDateStream( DaysOfWeek days )
   {
      _days = days;
   }

   public DateTime Normalize( DateTime dt )
   {
      return Normalize( dt.Date, _days, -1 );
   }

   public DateTime Next( DateTime dt )
   {
      return Normalize( dt.Date.AddDays( 1 ), _days, 1 );
   }

   public DateTime Previous( DateTime dt )
   {
      return Normalize( dt.Date.AddDays( -1 ), _days, -1 );
   }

   public static DateTime Normalize( DateTime dateTime, DaysOfWeek daysOfWeek )
   {
      return Normalize( dateTime, daysOfWeek, -1 );
   }

   /// <summary>
   /// Walks one day at a time in the direction of movement until the weekday's bit, 1 &lt;&lt;
   /// (int)DayOfWeek, is set in daysOfWeek, so daysOfWeek must hold at least one such bit. With
   /// Monday and Friday set, a Wednesday goes back to Monday for Normalize (movement -1) and
   /// forward to Friday for Next.
   /// </summary>
   private static DateTime Normalize( DateTime dateTime, DaysOfWeek daysOfWeek, int movement )
   {
      for ( ;; )
      {
         DayOfWeek     dayOfWeek = dateTime.DayOfWeek;
         DaysOfWeek dayReference = (DaysOfWeek) (1 << (int) dayOfWeek);

         if ( daysOfWeek.HasFlag( dayReference ) )
         {
            return dateTime;
         }

         dateTime = dateTime.AddDays( movement );
      }
   }

   private readonly DaysOfWeek _days;
}

public class IntradayDateStream : DateStream
{
   public IntradayDateStream( int compression )
   {
      _compression = compression;
      _span        = TimeSpan.FromMinutes( _compression );
   }

   public DateTime Normalize( DateTime dt )
   {
      return dt.Floor( _span );
   }

   public DateTime Next( DateTime dt )
   {
      return dt.AddMinutes( _compression ).Floor( _span );
   }

   public DateTime Previous( DateTime dt )
   {
      return dt.AddMinutes( -_compression ).Ceil( _span );
   }

   private readonly int _compression;
   private readonly TimeSpan _span;
}

public class MonthlyDateStream : DateStream
{
   DateTime DateStream.Normalize( DateTime dt )
   {
      return Normalize( dt );
   }

   public DateTime Next( DateTime dt )
   {
      return dt.AddMonths( 1 );
   }

   public DateTime Previous( DateTime dt )
   {
      return dt.AddMonths( -1 );
   }

   public static DateTime Normalize( DateTime dateTime )
   {
      return new DateTime( dateTime.Year, dateTime.Month, 1 );
   }
};

public class QuarterlyDateStream : DateStream
{
   DateTime DateStream.Normalize( DateTime dt )
   {
      return Normalize( dt );
   }

   public DateTime Next( DateTime dt )
   {
      return dt.AddMonths( 3 );
   }

   public DateTime Previous( DateTime dt )
   {
      return dt.AddMonths( -3 );
   }

   public static DateTime Normalize( DateTime dateTime )
   {
      int month = dateTime.Month;

      // Month 8 gives 8 - 7 % 3 = 7, the first month of its quarter.
      return new DateTime( dateTime.Year, month - (month - 1) % 3, 1 );
   }
}

public class SeasonalWeeklyDateStream : DateStream
{
   /// <summary>
   /// FixDate turns 29 February and 31 December into the day before, so every date exists in the
   /// non-leap year __year and falls within its first 364 days. In that year 1 January is a Sunday,
   /// so adding 6 minus the weekday gives the Saturday that closes the week. That Saturday's month
   /// and day are then carried back into the original year.
   /// </summary>
   public DateTime Normalize( DateTime dt )
   {
      DateTime fixedDate  = SetYear( FixDate( dt ), __year );
      DateTime normalized = fixedDate.AddDays( -(int) fixedDate.DayOfWeek + __daysInWeek - 1 );

      return SetYear( normalized, dt.Year );
   }

   public DateTime Next( DateTime dt )
   {
      DateTime newDt = SetYear( dt, __year ).AddDays( __daysInWeek );

      // Stepping past the last week of __year restarts at the first week of the next year.
      if ( newDt.Year > __year )
         return Normalize( new DateTime( dt.Year + 1, 1, 1 ) );

      return SetYear( newDt, dt.Year );
   }

   public DateTime Previous( DateTime dt )
   {
      DateTime newDt = SetYear( dt, __year ).AddDays( -__daysInWeek );

      if ( newDt.Year < __year )
         return Normalize( new DateTime( dt.Year - 1, 12, 31 ) );

      return SetYear( newDt, dt.Year );
   }

   private static DateTime FixDate( DateTime dt )
   {
      if ( dt is { Month: 2, Day: 29 } ) // 29th of February
         return dt.AddDays( -1 );

      return dt.Month == 12 && dt.Day == 31 // 31st of December
         ? dt.AddDays( -1 )
         : dt;
   }

   private static DateTime SetYear( DateTime dt, int year )
   {
      return new DateTime( year, dt.Month, dt.Day );
   }

   private const int __year = 2006;
   private const int __daysInWeek = 7;
}
