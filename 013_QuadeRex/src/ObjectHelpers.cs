using System;

namespace QuadeRex;

public static class ObjectHelpers
{
   //
   // Applies the function to the value, so that a value can be used twice within an expression.
   //

   public static TResult With<T, TResult>( this T value, Func<T, TResult> func ) => func( value );
}
