using System;

namespace QuadeRex;

public static class ObjectHelpers
{
   //
   // Applies the function to the value, so that a value can be used twice within an expression.
   //

   public static TResult With<T, TResult>( this T value, Func<T, TResult> func ) => func( value );

   //
   // Runs the action on the value (as a statement: `x?.Let( v => ... )`).
   //

   public static void Let<T>( this T value, Action<T> action ) => action( value );

   //
   // Applies the function to the value when there is one; null stays null.
   //

   public static TResult? Apply<T, TResult>( this T? value, Func<T, TResult> func ) where T : struct where TResult : struct =>
      value.HasValue ? func( value.Value ) : null;

   public static TResult Apply<T, TResult>( this T value, Func<T, TResult> func ) where T : class where TResult : class =>
      value == null ? null : func( value );
}
