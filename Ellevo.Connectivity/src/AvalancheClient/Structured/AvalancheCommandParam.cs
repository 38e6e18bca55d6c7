using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    /// <summary>
    /// Represents an execution parameter (or, "endpoint parameter") within an Avalanche command.
    /// </summary>
    /// <seealso cref="IEquatable{Ellevo.Connectivity.AvalancheClient.Structured.AvalancheCommandParam}" />
    /// <seealso cref="IEqualityComparer{Ellevo.Connectivity.AvalancheClient.Structured.AvalancheCommandParam}" />
    /// <seealso cref="IComparer{Ellevo.Connectivity.AvalancheClient.Structured.AvalancheCommandParam}" />
    /// <seealso cref="System.Collections.Generic.IEquatable{System.Collections.Generic.KeyValuePair{System.String, System.String}}" />
    /// <seealso cref="System.IComparable&lt;System.Collections.Generic.KeyValuePair&lt;System.String, System.String&gt;&gt;" />
    public readonly struct AvalancheCommandParam : IEquatable<AvalancheCommandParam>,
        IEqualityComparer<AvalancheCommandParam>, IComparer<AvalancheCommandParam>,
        IEquatable<KeyValuePair<string, string>>, IComparable<AvalancheCommandParam>,
        IComparable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Name of the parameter.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Value of the parameter.
        /// </summary>
        public readonly string Value;

        /// <summary>
        /// Initializes a new instance of the <see cref="AvalancheCommandParam"/> struct.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <exception cref="ArgumentException"><paramref name="name"/> is null or empty.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
        public AvalancheCommandParam(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Invalid Avalanche command parameter name", nameof(name));
            }

            this.Name = name;
            this.Value = value ?? throw new ArgumentNullException(nameof(value), "Invalid Avalanche command parameter value.");
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj is AvalancheCommandParam param)
            {
                return this.Equals(param);
            }

            if (obj is KeyValuePair<string, string> kvp)
            {
                return this.Equals(kvp);
            }
            
            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Name, Value);
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name + "=" + Value;
        }

        /// <summary>
        /// Returns a URL-encoded string that represents this instance.
        /// </summary>
        /// <returns>URL-encoded string that represents this instance.</returns>
        public string ToUriEscapedString()
        {
            return Uri.EscapeDataString(Name) + "=" + Uri.EscapeDataString(Value);
        }

        #region Equality

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.
        /// </returns>
        public bool Equals(AvalancheCommandParam other)
        {
            return string.Equals(Name, other.Name) && string.Equals(Value, other.Value);
        }

        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        /// <param name="kvp">An object to compare with this object.</param>
        /// <returns>
        /// true if the current object is equal to the <paramref name="kvp" /> parameter; otherwise, false.
        /// </returns>
        public bool Equals(KeyValuePair<string, string> kvp)
        {
            return string.Equals(Name, kvp.Key) && string.Equals(Value, kvp.Value);
        }

        /// <summary>
        /// Compares this instance to another <see cref="AvalancheCommandParam" />.
        /// </summary>
        /// <param name="other">The instance to compare to.</param>
        /// <returns></returns>
        public int CompareTo(AvalancheCommandParam other)
        {
            int result = string.CompareOrdinal(Name, other.Name);
            return result == 0 ? string.CompareOrdinal(Value, other.Value) : result;
        }

        /// <summary>
        /// Compares this instance to another <see cref="KeyValuePair{TKey,TValue}" />.
        /// </summary>
        /// <param name="kvp">The instance to compare to.</param>
        /// <returns></returns>
        public int CompareTo(KeyValuePair<string, string> kvp)
        {
            int result = string.CompareOrdinal(Name, kvp.Key);
            return result == 0 ? string.CompareOrdinal(Value, kvp.Value) : result;
        }

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first object of type <see cref="AvalancheCommandParam" /> to compare.</param>
        /// <param name="y">The second object of type <see cref="AvalancheCommandParam" /> to compare.</param>
        /// <returns>
        /// true if the specified object  is equal to the other object; otherwise, false.
        /// </returns>
        public bool Equals(AvalancheCommandParam x, AvalancheCommandParam y)
        {
            return x.Equals(y);
        }

        /// <summary>
        /// Compares two instances.
        /// </summary>
        /// <param name="x">The first instance.</param>
        /// <param name="y">The second instance.</param>
        /// <returns>The result of comparing <paramref name="x"/> to <paramref name="y"/>.</returns>
        public int Compare(AvalancheCommandParam x, AvalancheCommandParam y)
        {
            return x.CompareTo(y);
        }

        /// <summary>
        /// Returns a hash code for the specified object.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object" /> for which a hash code is to be returned.</param>
        /// <returns>
        /// A hash code for the specified object.
        /// </returns>
        /// <exception cref="ArgumentNullException">The type of <paramref name="obj" /> is a reference type and <paramref name="obj" /> is null.</exception>
        public int GetHashCode(AvalancheCommandParam obj)
        {
            return obj.GetHashCode();
        }

        /// <summary>
        /// Compares the specified instances for equalitys.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public static bool operator ==(AvalancheCommandParam x, AvalancheCommandParam y)
        {
            return x.Equals(y);
        }

        /// <summary>
        /// Compares the specified instances for inequality.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public static bool operator !=(AvalancheCommandParam x, AvalancheCommandParam y)
        {
            return !x.Equals(y);
        }

        /// <summary>
        /// Returns whether the left value is considered to be less than to the right value.
        /// </summary>
        /// <param name="left">The left value.</param>
        /// <param name="right">The right value.</param>
        /// <returns>Whether the left value is considered to be less than to the right value.</returns>
        public static bool operator <(AvalancheCommandParam left, AvalancheCommandParam right)
        {
            return left.CompareTo(right) < 0;
        }

        /// <summary>
        /// Returns whether the left value is considered to be less than or equal to the right value.
        /// </summary>
        /// <param name="left">The left value.</param>
        /// <param name="right">The right value.</param>
        /// <returns>Whether the left value is considered to be less than to the right value.</returns>
        public static bool operator <=(AvalancheCommandParam left, AvalancheCommandParam right)
        {
            return left.CompareTo(right) <= 0;
        }

        /// <summary>
        /// Returns whether the left value is considered to be greater than the right value.
        /// </summary>
        /// <param name="left">The left value.</param>
        /// <param name="right">The right value.</param>
        /// <returns>Whether the left value is considered to be greater than the right value.</returns>
        public static bool operator >(AvalancheCommandParam left, AvalancheCommandParam right)
        {
            return left.CompareTo(right) > 0;
        }

        /// <summary>
        /// Returns whether the left value is considered to be greater than or equal to the right value.
        /// </summary>
        /// <param name="left">The left value.</param>
        /// <param name="right">The right value.</param>
        /// <returns>Whether the left value is considered to be greater than the right value.</returns>
        public static bool operator >=(AvalancheCommandParam left, AvalancheCommandParam right)
        {
            return left.CompareTo(right) >= 0;
        }
        #endregion

        #region Conversions

        /// <summary>
        /// Performs an implicit conversion from <see cref="AvalancheCommandParam"/> to <see cref="KeyValuePair{TKey,TValue}"/>.
        /// </summary>
        /// <param name="parameter">The value.</param>
        /// <returns>The result of the conversion.</returns>
        public static implicit operator KeyValuePair<string, string>(AvalancheCommandParam parameter)
        {
            return new KeyValuePair<string, string>(parameter.Name, parameter.Value);
        }

        /// <summary>
        /// Performs an implicit conversion from <see cref="System.Collections.Generic.KeyValuePair{TKey,TValue}"/> to <see cref="AvalancheCommandParam"/>.
        /// </summary>
        /// <param name="kvp">The value.</param>
        /// <returns>
        /// The result of the conversion.
        /// </returns>
        public static implicit operator AvalancheCommandParam(KeyValuePair<string, string> kvp)
        {
            return new AvalancheCommandParam(kvp.Key, kvp.Value);
        }

        #endregion
    }
}
