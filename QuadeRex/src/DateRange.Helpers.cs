using System;

namespace QuadeRex;

public static class DateRangeHelpers
{
   //
   // Transforms this date range to the beginning of the week.
   //

   public static DateRange NormalizeToWeek( this in DateRange dateRange,
      DayOfWeek weekStartDay = DayOfWeek.Sunday )
   {
      Date? from = dateRange.From?.NormalizeToWeek( weekStartDay );
      Date? to   = dateRange.To?.NormalizeToWeek( weekStartDay );

      return DateRange.Make( from, to );
   }

   //
   // Transforms this date range to the beginning of the month.
   //

   public static DateRange NormalizeToMonth( this in DateRange dateRange )
   {
      Date? from = dateRange.From?.NormalizeToMonth( );
      Date? to   = dateRange.To?.NormalizeToMonth( );

      return DateRange.Make( from, to );
   }

   //
   // Transforms this date range to the beginning of the quarter.
   //

   public static DateRange NormalizeToQuarter( this in DateRange dateRange )
   {
      Date? from = dateRange.From?.NormalizeToQuarter( );
      Date? to   = dateRange.To?.NormalizeToQuarter( );

      return DateRange.Make( from, to );
   }

   //
   // Transforms this date range to the beginning of the year.
   //

   public static DateRange NormalizeToYear( this in DateRange dateRange )
   {
      Date? from = dateRange.From?.NormalizeToYear( );
      Date? to   = dateRange.To?.NormalizeToYear( );

      return DateRange.Make( from, to );
   }
}
