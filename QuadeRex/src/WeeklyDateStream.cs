using System;

namespace QuadeRex;

public class WeeklyDateStream : DateStream
{
   public WeeklyDateStream( DayOfWeek weekStartDay = DayOfWeek.Sunday )
   {
      _weekStartDay = weekStartDay;
   }

   public DateTime Normalize( DateTime dt )
   {
      return DateTimeHelpers.NormalizeWeekly( dt, _weekStartDay );
   }

   public DateTime Next( DateTime dt )
   {
      return Normalize( dt ).AddDays( 7 );
   }

   public DateTime Previous( DateTime dt )
   {
      return Normalize( dt ).AddDays( -7 );
   }

   private readonly DayOfWeek _weekStartDay;
}
