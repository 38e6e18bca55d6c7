using System;

namespace QuadeRex;

//
// A server id, as the server and the XML files write it: a GUID (kept in one form, whatever its case), or another id the
// server gives (the symbol trees' root is "1").
//

public readonly struct Suid : IEquatable<Suid>
{
   private readonly string _value;

   private Suid( string value )
   {
      _value = value;
   }

   public static Suid FromGuid( Guid value ) => new( value.ToString( "D" ) );

   //
   // Returns null for a null string; throws on an empty one.
   //

   public static Suid? FromString( string s )
   {
      if ( s == null )
         return null;
      if ( !TryParse( s, out Suid result ) )
         throw new FormatException( "Not an id: '" + s + "'." );
      return result;
   }

   public static bool TryParse( string s, out Suid result )
   {
      s = s?.Trim( );
      result = string.IsNullOrEmpty( s ) ? default : new Suid( Guid.TryParse( s, out Guid value ) ? value.ToString( "D" ) : s );
      return !string.IsNullOrEmpty( s );
   }

   public bool Equals( Suid other ) => string.Equals( _value, other._value );

   public override bool Equals( object obj ) => obj is Suid other && Equals( other );

   public override int GetHashCode( ) => _value?.GetHashCode( ) ?? 0;

   public override string ToString( ) => _value ?? Guid.Empty.ToString( "D" );

   public static explicit operator string( Suid suid ) => suid.ToString( );

   public static bool operator ==( Suid left, Suid right ) => left.Equals( right );

   public static bool operator !=( Suid left, Suid right ) => !left.Equals( right );
}
