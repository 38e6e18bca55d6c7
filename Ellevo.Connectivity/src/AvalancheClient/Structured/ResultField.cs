/*
 * Holds one name/value pair of a structured response. Names are matched ordinally without regard
 * to case, while values are matched case-sensitively. Equality, hashing, ordering, operators and
 * the KeyValuePair conversions all route through the private Equals and CompareTo pair, so they
 * agree with each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
	/// <summary>
	/// An immutable key/value result pair with convertible C# <see cref="KeyValuePair{TKey,TValue}"/> semantic. It is the atom of an <see cref="AvalancheStructuredResponse"/>.
	/// </summary>
	/// <seealso cref="KeyValuePair{TKey,TValue}" />
	/// <seealso cref="IComparable{T}" />
	/// <seealso cref="IEquatable{T}" />
	public readonly struct ResultField :
		IComparable<ResultField>, IEquatable<ResultField>,
		IEqualityComparer<ResultField>, IComparer<ResultField>,
		IComparable<KeyValuePair<string, string>>, IEquatable<KeyValuePair<string, string>>
	{
		/// <summary>
		/// Gets the name of this field.
		/// </summary>
		public readonly string Name;

		/// <summary>
		/// Gets the value of this field.
		/// </summary>
		public readonly string Value;

		/// <summary>
		/// Rejects a null or empty name and a null value, though an empty value is kept.
		/// default(ResultField) skips this check and leaves both fields null, which GetHashCode and
		/// ToString tolerate.
		/// </summary>
		internal ResultField( string name, string value )
		{
			if ( string.IsNullOrEmpty( name ) )
			{
				throw new ArgumentException( "Invalid result field name (must be a non-empty string).", nameof( name ) );
			}

			Name = name;
			Value = value ?? throw new ArgumentNullException( nameof( value ) );
		}

		public override bool Equals( object obj )
		{
			if ( obj is ResultField resultField )
			{
				return Equals( resultField );
			}

			// A KeyValuePair is accepted as well, so Equals(object) can return true for an object
			// that is not a ResultField.
			if ( obj is KeyValuePair<string, string> kvp )
			{
				return Equals( kvp );
			}

			return false;
		}

		/// <summary>
		/// Upper-casing the name makes "Rev" and "REV" hash alike, matching the case-insensitive
		/// name test in Equals.
		/// </summary>
		public override int GetHashCode() => HashCodeUtils.Combine( Name?.ToUpperInvariant(), Value );

		public override string ToString() => Name + ":" + ( Value ?? string.Empty );

		/// <summary>
		/// Orders by name first, ignoring case, and only on a tie by value, which is
		/// case-sensitive. For example, ("a","z") sorts before ("B","a") because a precedes B.
		/// </summary>
		private int CompareTo( string name, string value )
		{
			var comparer = StringComparer.OrdinalIgnoreCase;
			var result = comparer.Compare( Name, name );
			if ( result == 0 )
			{
				result = string.Compare( Value, value );
			}
			return result;
		}

		private bool Equals( string name, string value )
		{
			var comparer = StringComparer.OrdinalIgnoreCase;
			return comparer.Equals( Name, name ) && string.Equals( Value, value );
		}

		#region IComparable<ResultField>, IEquatable<ResultField>

		public int CompareTo( ResultField other ) => CompareTo( other.Name, other.Value );

		public bool Equals( ResultField other ) => Equals( other.Name, other.Value );

		#endregion

		#region IEqualityComparer<ResultField>, IComparer<ResultField>

		/// <summary>
		/// These comparer members ignore this instance and compare the two arguments, so any
		/// ResultField, even a default one, can serve as a comparer.
		/// </summary>
		public bool Equals( ResultField x, ResultField y ) => x.Equals( y );

		public int Compare( ResultField x, ResultField y ) => x.CompareTo( y );

		public int GetHashCode( ResultField obj ) => obj.GetHashCode();

		#endregion

		#region IComparable<KeyValuePair<string, string>>, IEquatable<KeyValuePair<string, string>>

		public int CompareTo( KeyValuePair<string, string> other ) => CompareTo( other.Key, other.Value );

		public bool Equals( KeyValuePair<string, string> other ) => Equals( other.Key, other.Value );

		#endregion

		#region Operators

		public static bool operator ==( ResultField x, ResultField y ) => x.Equals( y );

		public static bool operator !=( ResultField x, ResultField y ) => !x.Equals( y );

		/// <summary>
		/// Comparing with a string looks only at the name, so a field named rev equals "REV"
		/// whatever its value.
		/// </summary>
		public static bool operator ==( ResultField field, string fieldName ) => StringComparer.OrdinalIgnoreCase.Equals( field.Name, fieldName );

		public static bool operator !=( ResultField field, string fieldName ) => !StringComparer.OrdinalIgnoreCase.Equals( field.Name, fieldName );

		public static bool operator <( ResultField left, ResultField right ) => left.CompareTo( right ) < 0;

		public static bool operator <=( ResultField left, ResultField right ) => left.CompareTo( right ) <= 0;

		public static bool operator >( ResultField left, ResultField right ) => left.CompareTo( right ) > 0;

		public static bool operator >=( ResultField left, ResultField right ) => left.CompareTo( right ) >= 0;

		#endregion

		#region Conversions

		public static implicit operator KeyValuePair<string, string>( ResultField resultField ) => new KeyValuePair<string, string>( resultField.Name, resultField.Value );

		/// <summary>
		/// Runs the checking constructor, so a pair with an empty key or a null value throws here.
		/// </summary>
		public static implicit operator ResultField( KeyValuePair<string, string> kvp ) => new ResultField( kvp.Key, kvp.Value );

		#endregion
	}
}
