using System;

namespace QuadeRex;

public class YearlyDateStream : DateStream
{
   public DateTime Normalize( DateTime dt )
   {
      return DateTimeHelpers.NormalizeYearly( dt );
   }

   public DateTime Next( DateTime dt )
   {
      return dt.AddYears( 1 );
   }

   public DateTime Previous( DateTime dt )
   {
      return dt.AddYears( -1 );
   }
}
