using System;

namespace QuadeRex;

//
// A time of day: the number of ticks since midnight.
//

public readonly struct TimeOfDay : IEquatable<TimeOfDay>, IComparable<TimeOfDay>
{
   public long Ticks { get; }

   public int Hours => (int) (Ticks / TimeSpan.TicksPerHour);

   public int Minutes => (int) (Ticks / TimeSpan.TicksPerMinute % 60);

   public int Seconds => (int) (Ticks / TimeSpan.TicksPerSecond % 60);

   public TimeSpan AsTimeSpan => new( Ticks );

   public TimeOfDay( long ticks )
   {
      if ( ticks < 0 || ticks >= TimeSpan.TicksPerDay )
         throw new ArgumentOutOfRangeException( nameof( ticks ), "TimeOfDay must be within a day." );

      Ticks = ticks;
   }

   internal TimeOfDay( bool invalid )
   {
      Ticks = invalid ? -1 : 0;
   }

   public TimeOfDay( int hours, int minutes, int seconds, int milliseconds = 0 )
      : this( new TimeSpan( 0, hours, minutes, seconds, milliseconds ).Ticks )
   {
   }

   public static TimeOfDay From( in DateTime dateTime ) => new( dateTime.TimeOfDay.Ticks );

   public static TimeOfDay From( TimeSpan timeSpan ) => new( timeSpan.Ticks );

   //
   // Returns the time of day on the given date (the time of day alone for the default date).
   //

   public DateTime ToDateTime( in DateTime date = default )
   {
      return new DateTime( date.Date.Ticks + Ticks, date.Kind );
   }

   public bool Equals( TimeOfDay other ) => Ticks == other.Ticks;

   public int CompareTo( TimeOfDay other ) => Ticks.CompareTo( other.Ticks );

   public override bool Equals( object obj ) => obj is TimeOfDay other && Equals( other );

   public override int GetHashCode( ) => Ticks.GetHashCode( );

   public override string ToString( ) => AsTimeSpan.ToString( );

   public string ToString( IFormatProvider provider ) => AsTimeSpan.ToString( null, provider );

   public static bool operator ==( TimeOfDay left, TimeOfDay right ) => left.Ticks == right.Ticks;

   public static bool operator !=( TimeOfDay left, TimeOfDay right ) => left.Ticks != right.Ticks;
}
