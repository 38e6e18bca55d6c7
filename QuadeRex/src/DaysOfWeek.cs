using System;
using System.Collections.Generic;

namespace QuadeRex;

//
// A set of days of the week; each day is the bit (1 << (int) DayOfWeek).
//

[Flags]
public enum DaysOfWeek
{
   Sunday    = 1 << (int) DayOfWeek.Sunday,
   Monday    = 1 << (int) DayOfWeek.Monday,
   Tuesday   = 1 << (int) DayOfWeek.Tuesday,
   Wednesday = 1 << (int) DayOfWeek.Wednesday,
   Thursday  = 1 << (int) DayOfWeek.Thursday,
   Friday    = 1 << (int) DayOfWeek.Friday,
   Saturday  = 1 << (int) DayOfWeek.Saturday,

   Weekdays       = Monday | Tuesday | Wednesday | Thursday | Friday,
   All            = Weekdays | Saturday | Sunday,
   AllDays        = All,
   AllWeek        = All,
   StandardWeek   = Weekdays,
   Default        = Weekdays,
   EachTradingDay = Weekdays,
   AllQuotedDays  = All,
}

public static class DaysOfWeekHelpers
{
   //
   // Moves every day one day later (forward) or one day earlier, Saturday and Sunday wrapping around.
   //

   public static DaysOfWeek ShiftWithWrapAround( this DaysOfWeek days, bool forward )
   {
      int bits = (int) (days & DaysOfWeek.All);

      bits = forward ? (bits << 1) | (bits >> 6) : (bits >> 1) | (bits << 6);

      return (DaysOfWeek) bits & DaysOfWeek.All;
   }

   public static DaysOfWeek ToDaysOfWeek( this DayOfWeek day ) => (DaysOfWeek) (1 << (int) day);

   //
   // Each day of the week, Sunday first.
   //

   public static IEnumerable<DaysOfWeek> GetDaysOfWeek( )
   {
      for ( var day = DayOfWeek.Sunday; day <= DayOfWeek.Saturday; day++ )
         yield return day.ToDaysOfWeek( );
   }
}
