using System;
using System.Globalization;

namespace QuadeRex;

//
// A date without a time of day: the number of days since January 1, 0001.
//

public readonly struct Date : IEquatable<Date>, IComparable<Date>
{
   //
   // Gets the number of days since January 1, 0001.
   //

   public int Value { get; }

   public long Ticks => Value * TimeSpan.TicksPerDay;

   public DateTime AsDateTime => new( Ticks );

   public int Year => AsDateTime.Year;

   public int Month => AsDateTime.Month;

   public int Day => AsDateTime.Day;

   public DayOfWeek DayOfWeek => (DayOfWeek) ((Value + 1) % 7);

   public static Date Today => new( DateTime.Today );

   public Date( int days )
   {
      Value = days;
   }

   public Date( int year, int month, int day ) : this( new DateTime( year, month, day ) )
   {
   }

   public Date( DateTime dateTime )
   {
      Value = DateHelpers.DateTimeToDays( dateTime );
   }

   internal Date( bool invalid )
   {
      Value = invalid ? -1 : 0;
   }

   public static Date Parse( string s, IFormatProvider provider )
   {
      return new Date( DateTime.Parse( s, provider, DateTimeStyles.AllowWhiteSpaces ) );
   }

   public static bool Equals( Date? left, Date? right )
   {
      return left.HasValue ? right.HasValue && left.Value.Value == right.Value.Value : !right.HasValue;
   }

   public bool Equals( Date other ) => Value == other.Value;

   public override bool Equals( object obj ) => obj is Date other && Equals( other );

   public override int GetHashCode( ) => Value;

   public int CompareTo( Date other ) => Value.CompareTo( other.Value );

   public override string ToString( ) => AsDateTime.ToString( "d" );

   public string ToString( IFormatProvider provider ) => AsDateTime.ToString( "d", provider );

   public string ToString( string format ) => AsDateTime.ToString( format ?? "d" );

   public string ToString( string format, IFormatProvider provider ) => AsDateTime.ToString( format ?? "d", provider );

   public static bool operator ==( Date left, Date right ) => left.Value == right.Value;

   public static bool operator !=( Date left, Date right ) => left.Value != right.Value;

   public static bool operator <( Date left, Date right ) => left.Value < right.Value;

   public static bool operator >( Date left, Date right ) => left.Value > right.Value;

   public static bool operator <=( Date left, Date right ) => left.Value <= right.Value;

   public static bool operator >=( Date left, Date right ) => left.Value >= right.Value;

   public static Date operator +( Date date, int days ) => date.AddDays( days );

   public static Date operator -( Date date, int days ) => date.AddDays( -days );

   public static explicit operator DateTime( Date date ) => date.AsDateTime;

   public static explicit operator Date( DateTime dateTime ) => new( dateTime );
}
