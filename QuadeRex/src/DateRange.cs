/*
 * Represents a span between two optional Date values, either of which may be null. The constructor
 * rejects a From later than To through ExceptionHelpers.ThrowArgument, while Make swaps such a
 * pair instead. Equality, hashing and ToString treat each end on its own, with a null end counted
 * as 0 in the hash and printed as "null".
 */
using System;
using QuadeRex.Diagnostics;

namespace QuadeRex;

public readonly struct DateRange : IEquatable<DateRange>
{
   //
   // Gets the beginning date of the date range.
   //

   public Date? From { get; }

   //
   // Gets the ending date of the date range.
   //

   public Date? To { get; }

   //
   // C'tor.
   //
   // NOTE: Does not normalize the values.
   //

   public DateRange( Date? from, Date? to )
   {
      if ( from != null && to != null && from.Value > to.Value )
      {
         ExceptionHelpers.ThrowArgument(
            @"""From"" date is larger than ""To"" date in DateRange constructor." );
      }

      From = from;
      To = to;
   }

   /// <summary>
   /// Make never reaches the constructor's throw: two non-null dates out of order are swapped, so
   /// (10th, 3rd) becomes (3rd -&gt; 10th), and a null end skips the order check.
   /// </summary>
   public static DateRange Make( Date? date1, Date? date2 )
   {
      if ( date1 != null && date2 != null && date1.Value > date2.Value )
      {
         return new DateRange( date2, date1 );
      }

      return new DateRange( date1, date2 );
   }

   public override bool Equals( object obj )
   {
      return obj is DateRange dr && Equals( in dr );
   }

   bool IEquatable<DateRange>.Equals( DateRange other )
   {
      return Equals( in other );
   }

   public bool Equals( in DateRange other )
   {
      return Date.Equals( From, other.From ) && Date.Equals( To, other.To );
   }

   public static bool operator ==( DateRange left, DateRange right )
   {
      return left.Equals( right );
   }

   public static bool operator !=( DateRange left, DateRange right )
   {
      return !left.Equals( right );
   }

   public override int GetHashCode( )
   {
      return (From?.GetHashCode( ) ?? 0) ^ (To?.GetHashCode( ) ?? 0);
   }

   public override string ToString( )
   {
      return $"({From?.ToString( ) ?? "null"} -> {To?.ToString( ) ?? "null"})";
   }
}
