using System.Collections.Generic;

namespace QuadeRex;

public static class DefaultValueHelpers
{
   //
   // Null for the value that stands for "not set", so that only a value other than the default is kept.
   //

   public static T? NullIfDefault<T>( this T value, T defaultValue ) where T : struct =>
      EqualityComparer<T>.Default.Equals( value, defaultValue ) ? null : value;
}
