using System;

namespace QuadeRex;

public static class AnnualDateHelpers
{
   //
   // Gets an instance which represents the invalid value.
   //

   public static AnnualDate InvalidValue { get; } = new( true );

   //
   // Ensures that this date is not a leap year date. Letting 2/29 as it is would give undefined
   // results.
   //

   public static AnnualDate EnsureNonLeap( this AnnualDate annualDate )
   {
      return annualDate.IsLeapDate ? __nonLeapDate : annualDate;
   }

   //
   // Gets an AnnualDate given a day and a month.
   //
   // It will do implicit month/day checks.
   //

   public static AnnualDate FromDayAndMonth( int day, int month )
   {
      return new AnnualDate( month, day );
   }

   private static readonly AnnualDate __nonLeapDate = new( 2, 28 );
}
