using System;
using QuadeRex.Diagnostics;

namespace QuadeRex;

public static class DateHelpers
{
   //
   // Gets an instance which represents the invalid value.
   //

   public static Date InvalidValue { get; } = new( true );

   //
   // Adds days to a date, throw if result is invalid..
   //

   public static Date AddDays( this Date date, int days )
   {
      if ( days != 0 )
      {
         days += date.Value;

         if ( days is < 0 or > (int) (DateHelpers.MaxTicks / TimeSpan.TicksPerDay) )
         {
            ExceptionHelpers.ThrowOverflow( "Overflow in addition operation of days to Date." );
         }

         return new Date( days );
      }

      return date;
   }

   public static Date AddYears( this Date date, int value )
   {
      return value == 0 ? date : (Date) date.AsDateTime.AddYears( value );
   }

   //
   // Adds a TimeSpan, throw if result is invalid.
   //

   public static DateTime AddTimeSpan( this Date date, in TimeSpan timeSpan )
   {
      long result = AddTicks( date.Ticks, timeSpan.Ticks );

      return new DateTime( result );
   }

   //
   // Substracts a TimeSpan, throw if result is invalid.
   //

   public static DateTime SubstractTimeSpan( this Date date, in TimeSpan timeSpan )
   {
      long result = AddTicks( date.Ticks, -timeSpan.Ticks );

      return new DateTime( result );
   }

   //
   // Adds a TimeOfDay, throw if result is invalid.
   //

   public static DateTime AddTimeOfDay( this Date date, in TimeOfDay timeOfDay )
   {
      long timeTicks = timeOfDay.Ticks;

      if ( timeTicks == 0 )
         return (DateTime) date;

      timeTicks += date.Ticks;

      if ( timeTicks < 0 || timeTicks > DateTime.MaxValue.Ticks )
      {
         ExceptionHelpers.ThrowOverflow(
            "Overflow in addition operation of TimeOfDay to Date." );
      }

      return new DateTime( timeTicks );
   }

   //
   // Normalizes Date to the beginning of the week.
   //

   public static Date NormalizeToWeek( this Date date, DayOfWeek weekStartDay = DayOfWeek.Sunday )
   {
      int delta = date.DayOfWeek - weekStartDay;

      if ( delta < 0 )
         delta += 7;

      return date - delta;
   }

   //
   // Normalizes Date to the beginning of the month.
   //

   public static Date NormalizeToMonth( this Date date )
   {
      DateTime dt = date.AsDateTime;

      return new Date( dt.Year, dt.Month, 1 );
   }

   //
   // Normalizes Date to the beginning of the quarter.
   //

   public static Date NormalizeToQuarter( this Date date )
   {
      DateTime dt = date.AsDateTime;

      int month = dt.Month;

      return new Date( dt.Year, month - (month - 1) % 3, 1 );
   }

   //
   // Normalizes Date to the beginning of the year.
   //

   public static Date NormalizeToYear( this Date date )
   {
      return new Date( date.Year, 1, 1 );
   }

   //
   // Returns a Date from a DateTime.
   //

   public static Date AsDate( this DateTime dateTime )
   {
      return new Date( dateTime );
   }

   //
   // Returns a nullable Date from a nullable DateTime.
   //

   public static Date? AsDate( this DateTime? dateTime )
   {
      return dateTime == null ? (Date?) null : new Date( dateTime.Value );
   }

   //
   // Converts a DateTime to the number of days since January 1, 0001.
   //

   internal static int DateTimeToDays( in DateTime dateTime )
   {
      DateTime d = dateTime;

      return (int) (d.Ticks / TimeSpan.TicksPerDay);
   }

   //
   // Converts a number of ticks to a number of days since January 1, 0001.
   //

   internal static int TicksToDays( in long ticks )
   {
      return (int) (ticks / TimeSpan.TicksPerDay);
   }

   //
   // Returns the maximum number of ticks possible, where it currently overflows.
   //

   internal const long MaxTicks = 3155378975999999999L;

   //
   // Helper function to add ticks while checking for overflow.
   //

   private static long AddTicks( long dateTicks, long ticks )
   {
      if ( ticks == 0 )
         return dateTicks;

      if ( ticks > MaxTicks - dateTicks || ticks < -dateTicks )
      {
         ExceptionHelpers.ThrowOverflow(
            "Overflow in addition operation of TimeSpan to Date." );
      }

      return dateTicks + ticks;
   }
}
