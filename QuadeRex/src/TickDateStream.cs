using System;

namespace QuadeRex;

//
// Every tick is a point of its own: times are kept as they are.
//

public class TickDateStream : DateStream
{
   public DateTime Normalize( DateTime dt )
   {
      return dt;
   }

   public DateTime Next( DateTime dt )
   {
      return dt.AddTicks( 1 );
   }

   public DateTime Previous( DateTime dt )
   {
      return dt.AddTicks( -1 );
   }
}
