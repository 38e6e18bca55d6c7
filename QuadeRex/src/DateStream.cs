using System;

namespace QuadeRex;

//
// A sequence of points in time: normalizes a time to its point and steps to the next or previous point.
//

public interface DateStream
{
   DateTime Normalize( DateTime dt );

   DateTime Next( DateTime dt );

   DateTime Previous( DateTime dt );
}
