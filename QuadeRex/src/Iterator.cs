using System.Collections.Generic;

namespace QuadeRex;

//
// A cursor that moves both ways over a sequence and can be copied.
//

public interface Iterator<out T> : IEnumerator<T>
{
   //
   // True when the cursor stands before the first item.
   //

   bool IsOnHead { get; }

   bool MovePrev( );

   Iterator<T> Copy( );
}
