/*
 * Builds an immutable pair of a symbol and a field. When the key is created, both strings are
 * passed through a shared string cache, so later comparisons and hashing work on the strings the
 * cache returned. The constructor is the only place the cache is used. Equality, the operators and
 * the hash code all come down to comparing or combining the two stored strings. Because the type
 * is a readonly struct with value equality, it can be used directly as a dictionary key instead of
 * a joined string.
 */
using System;
using QuadeRex;
using QuadeRex.Strings;

namespace Storm.Layout {
	/// <summary>
	/// A key identifying a symbol and a field within that symbol. This can be used in places where a structure
	/// rather than a string is preferable for performance (such as a Dictionary).
	/// </summary>
	/// <remarks>Both strings are interned strings created via a shared cache.</remarks>
	public readonly struct SymbolFieldKey : IEquatable<SymbolFieldKey> {
		/// <summary>The name of the symbol (typically the ticker).</summary>
		public string Symbol { get; }

		/// <summary>The name of the field (report view).</summary>
		public string Field { get; }

		/// <summary>Constructor.</summary>
		/// <param name="symbol">The symbol name. The value containing the characters should not be modified afterwards.</param>
		/// <param name="field">The field name. The value containing the characters should not be modified afterwards.</param>
		public SymbolFieldKey(string symbol, string field) {
			// The accessor returned by BeginAccess is disposed by the using statement even when an
			// argument check throws, so both lookups share one access and a failure never leaves
			// it open.
			using (StringCache.LockedAccessor accessor = SharedStringCache.Instance.BeginAccess()) {
				// A null symbol throws ArgumentNullException before the cache is asked. Otherwise
				// the stored value is whatever string the cache returns for this text, which may
				// not be the caller's instance.
				this.Symbol = accessor.Get(symbol ?? throw new ArgumentNullException(nameof(symbol)));
				// This is checked after Symbol, so when both arguments are null the exception
				// names symbol.
				this.Field  = accessor.Get(field  ?? throw new ArgumentNullException(nameof(field)));
			}
		}

		/// <summary>Explicit conversion to string for debugging purposes.</summary>
		public override string ToString() {
			// This is for display only: symbol ABC and field Close give ABC/Close. The text is not
			// unique, because a slash inside either part can make two different keys print the
			// same.
			return Symbol + "/" + Field;
		}

		/// <summary>Performs an equality check for this and an object.</summary>
		/// <param name="obj">The object to compare to this instance. If of the wrong type, the result is
		/// trivially <see langword="false" />.</param>
		/// <returns><see langword="true" /> if <paramref name="obj"/> is of type <see cref="SymbolFieldKey"/>
		/// and has the same value for each field as this one; <see langword="false" /> otherwise</returns>
		public override bool Equals(object obj) {
			// Null and boxed values of any other type fail the pattern and give false. A boxed
			// SymbolFieldKey is unboxed and compared by value.
			if (obj is SymbolFieldKey other) return this.Equals(other);
			return false;
		}

		/// <summary>Performs an equality check for this and another key.</summary>
		/// <param name="other">The object to compare to this instance.</param>
		/// <returns><see langword="true" /> if <paramref name="other"/> of type <see cref="SymbolFieldKey"/>
		/// has the same value for each field as this one; <see langword="false" /> otherwise</returns>
		public bool Equals(SymbolFieldKey other) {
			// String == compares the text ordinally, so the result does not depend on the two keys
			// holding the same string instances. Both parts must match, so ABC/Close and ABC/Open
			// are different keys.
			return Symbol == other.Symbol && Field == other.Field;
		}

		/// <summary>Performs an equality check between this and another key.</summary>
		/// <param name="left">One key.</param>
		/// <param name="right">The other key.</param>
		/// <returns><see langword="true" /> if <paramref name="left"/> and <paramref name="right"/> have the same
		/// value for each field; <see langword="false" /> otherwise</returns>
		public static bool operator ==(SymbolFieldKey left, SymbolFieldKey right) => left.Equals(right);
	
		/// <summary>Performs an inequality check between this and another key.</summary>
		/// <param name="left">One key.</param>
		/// <param name="right">The other key.</param>
		/// <returns><see langword="true" /> if <paramref name="left"/> and <paramref name="right"/> have a
		/// different value for at least one field; <see langword="false" /> otherwise</returns>
		public static bool operator !=(SymbolFieldKey left, SymbolFieldKey right) => !left.Equals(right);

		/// <summary>Gets a hash code.</summary>
		/// <returns>The hash code.</returns>
		public override int GetHashCode() => HashCodeUtils.Combine(Symbol.GetHashCode(), Field.GetHashCode());
	}
}
