using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// An Avalanche request tag, optionally with name.
    /// Tags are strings that can be sent with each request.
    /// </summary>
    public sealed class AvalancheRequestTag : IEquatable<AvalancheRequestTag>
    {
        /// <summary>
        /// The tag's name.
        /// </summary>
        /// <remarks>A tag can be named <see langword="null"/>.</remarks>
        public string Name { get; }
        /// <summary>
        /// The tag's value.
        /// </summary>
        /// <remarks>The tag's value must <em>not</em> be <see langword="null"/> or empty string.</remarks>
        public string Value { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AvalancheRequestTag"/> class
        /// with a <see cref="Name"/> and a <see cref="Value"/>.
        /// </summary>
        /// <param name="tagName">The tags <see cref="Name"/>. Can be <see langword="null"/>.</param>
        /// <param name="tagValue">The tags <see cref="Value"/>. Must not be <see langword="null"/> or empty.</param>
        /// <exception cref="ArgumentException"><paramref name="tagValue"/> == <see langword="null"/> or has length 0</exception>
        public AvalancheRequestTag(string tagName, string tagValue)
        {
            if (string.IsNullOrEmpty(tagValue))
                throw new ArgumentException($"{nameof(tagValue)} must be a non-empty string.", nameof(tagValue));
            var index = tagValue.IndexOfAny(__reservedChars);
            if (index >= 0)
                throw new ArgumentException($"Invalid tag value: {tagValue}; Contains one or more reserved characters ({ __reservedChars.AsDelimitedString("|")}).", nameof(tagValue));
            Name = tagName;
            Value = tagValue;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="AvalancheRequestTag"/> class
        /// with a <see cref="Name"/> <see langword="null"/> and a <see cref="Value"/>.
        /// </summary>
        /// <param name="tagValue">The tags <see cref="Value"/>. Must not be <see langword="null"/> or empty.</param>
        public AvalancheRequestTag(string tagValue)
            : this(null, tagValue)
        {
        }

        /// <summary>
        /// Returns the tag in readable format.
        /// </summary>
        /// <returns>The tag in readable format.</returns>
        public override string ToString()
        {
            if (Name != null)
                return Name + "=" + Value;
            return Value;
        }

        /// <summary>
        /// The tag's reserved characters. They must not appear in the tag's value.
        /// </summary>
        private static readonly char[] __reservedChars = new char[] { ',', ';', '=' };

        /// <summary>
        /// Compares different instances of tags to find if two values represent the same tag.
        /// </summary>
        /// <param name="other">The other tag to compare to</param>
        /// <returns>The boolean result true if the tags are the same and false if they were not.</returns>
        public bool Equals(AvalancheRequestTag other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Name == other.Name && Value == other.Value;
        }

        /// <summary>
        /// Combines all the Avalanche tags into a comma-separated string.
        /// </summary>
        /// <param name="tags">A collection of AvalancheRequestTag's to include</param>
        /// <returns>A string of all of the tags together, separated by commas.</returns>
        public static string Join(IEnumerable<AvalancheRequestTag> tags)
        {
            if (tags == null)
                return null;
            return string.Join(",", tags.Where(tag => tag != null));
        }

        /// <summary>
        /// Defines an implicit conversion of a <see cref="ValueTuple{String, String}"/> to an <see cref="AvalancheRequestTag"/>.
        /// </summary>
        public static implicit operator AvalancheRequestTag((string name, string value) tag)
        {
            return new AvalancheRequestTag(tag.name, tag.value);
        }

        /// <summary>
        /// Defines an implicit conversion of a <see cref="KeyValuePair{String, String}"/> to an <see cref="AvalancheRequestTag"/>.
        /// </summary>
        public static implicit operator AvalancheRequestTag(KeyValuePair<string, string> tag)
        {
            return new AvalancheRequestTag(tag.Key, tag.Value);
        }

        /// <summary>
        /// Defines an implicit conversion of a <see cref="string"/> to an <see cref="AvalancheRequestTag"/>.
        /// </summary>
        public static implicit operator AvalancheRequestTag(string tagValue)
        {
            return new AvalancheRequestTag(tagValue);
        }
    }
}
