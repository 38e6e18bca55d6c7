using System.Collections;
using System.Collections.Generic;

namespace QuadeRex;

public static class HashCodeUtils
{
   //
   // Combines the hash codes of the values (a null value counts as 0).
   //

   public static int Combine( params object[] values )
   {
      int hash = __seed;

      foreach ( object value in values )
         hash = unchecked( hash * __factor + GetHashCodeSafe( value ) );

      return hash;
   }

   public static int Combine<T>( IEnumerable<T> values )
   {
      int hash = __seed;

      if ( values != null )
      {
         foreach ( T value in values )
            hash = unchecked( hash * __factor + GetHashCodeSafe( value ) );
      }

      return hash;
   }

   public static int Combine( IEnumerable values )
   {
      int hash = __seed;

      if ( values != null )
      {
         foreach ( object value in values )
            hash = unchecked( hash * __factor + GetHashCodeSafe( value ) );
      }

      return hash;
   }

   public static int GetHashCodeSafe<T>( this T value, int nullHashCode = 0 )
   {
      return value is null ? nullHashCode : value.GetHashCode( );
   }

   private const int __seed   = 17;
   private const int __factor = 31;
}
