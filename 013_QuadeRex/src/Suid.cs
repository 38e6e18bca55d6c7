using System;

namespace QuadeRex;

//
// A unique id (a GUID), as the server and the XML files write it.
//

public readonly struct Suid : IEquatable<Suid>
{
   private readonly Guid _value;

   private Suid( Guid value )
   {
      _value = value;
   }

   public static Suid FromGuid( Guid value ) => new( value );

   //
   // Returns null for a null string; throws on a string that is not an id.
   //

   public static Suid? FromString( string s )
   {
      return s == null ? null : new Suid( Guid.Parse( s ) );
   }

   public static bool TryParse( string s, out Suid result )
   {
      bool ok = Guid.TryParse( s, out Guid value );

      result = new Suid( value );
      return ok;
   }

   public bool Equals( Suid other ) => _value.Equals( other._value );

   public override bool Equals( object obj ) => obj is Suid other && Equals( other );

   public override int GetHashCode( ) => _value.GetHashCode( );

   public override string ToString( ) => _value.ToString( "D" );

   public static explicit operator string( Suid suid ) => suid.ToString( );

   public static bool operator ==( Suid left, Suid right ) => left.Equals( right );

   public static bool operator !=( Suid left, Suid right ) => !left.Equals( right );
}
