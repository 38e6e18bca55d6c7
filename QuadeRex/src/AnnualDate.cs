using System;
using System.Globalization;

namespace QuadeRex;

//
// A day of a month, without a year (seasonal dates).
//

public readonly struct AnnualDate : IEquatable<AnnualDate>
{
   public static AnnualDate MinValue { get; } = new( 1, 1 );

   public static AnnualDate MaxValue { get; } = new( 12, 31 );

   public int Month { get; }

   public int Day { get; }

   public bool IsLeapDate => Month == 2 && Day == 29;

   public AnnualDate( int month, int day )
   {
      if ( month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth( __leapYear, month ) )
         throw new ArgumentOutOfRangeException( nameof( day ), "Invalid month or day for AnnualDate." );

      Month = month;
      Day   = day;
   }

   internal AnnualDate( bool invalid )
   {
      Month = 0;
      Day   = 0;
   }

   public DateTime AsDateTime( int year )
   {
      return new DateTime( year, Month, Day );
   }

   public static AnnualDate Parse( string s, IFormatProvider provider )
   {
      if ( !TryParse( s, provider, DateTimeStyles.None, out AnnualDate result ) )
         throw new FormatException( "Input string was not in a correct format for AnnualDate." );

      return result;
   }

   public static bool TryParse( string s, out AnnualDate result )
   {
      return TryParse( s, CultureInfo.InvariantCulture, DateTimeStyles.None, out result );
   }

   public static bool TryParse( string s, IFormatProvider provider, DateTimeStyles styles, out AnnualDate result )
   {
      // Parsed within a leap year, so that February 29 is accepted.
      if ( s != null && DateTime.TryParseExact( s.Trim( ) + "/" + __leapYear, "M/d/yyyy", provider, styles, out DateTime dt ) )
      {
         result = new AnnualDate( dt.Month, dt.Day );
         return true;
      }

      result = default;
      return false;
   }

   public static bool Equals( AnnualDate? left, AnnualDate? right )
   {
      return left.HasValue ? right.HasValue && left.Value.Equals( right.Value ) : !right.HasValue;
   }

   public bool Equals( AnnualDate other ) => Month == other.Month && Day == other.Day;

   public override bool Equals( object obj ) => obj is AnnualDate other && Equals( other );

   public override int GetHashCode( ) => Month * 32 + Day;

   public override string ToString( ) => ToString( CultureInfo.InvariantCulture );

   public string ToString( IFormatProvider provider ) => AsDateTime( __leapYear ).ToString( "MM/dd", provider );

   public static bool operator ==( AnnualDate left, AnnualDate right ) => left.Equals( right );

   public static bool operator !=( AnnualDate left, AnnualDate right ) => !left.Equals( right );

   private const int __leapYear = 2000;
}
