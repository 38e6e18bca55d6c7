/*
 * Conditional and chaining append helpers for StringBuilder, plus a string-side entry point into
 * them. The StringBuilder extensions append only when a condition or the builder's emptiness
 * allows, and they return the same builder so calls can chain. The string extensions wrap a new
 * StringBuilder seeded with the string in InlineStringBuilder, a struct holding just that builder
 * reference. Its Append extensions and + operators keep writing into that one builder, and
 * implicit conversions turn the result back into a string or a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuadeRex.Text
{
    /// <summary>
    /// Provides a number of extension methods for <see cref="StringBuilder"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class defines the <see cref="AppendIf(StringBuilder, bool, string, string)"/> and <see cref="AppendLineIf(StringBuilder,bool,string)"/>
    /// methods and their overloads. The methods, when invoked, conditionally append a specified clause to a <see cref="StringBuilder"/> only of
    /// a specified condition evaluates to <see langword="true"/>.
    /// <code>
    /// <![CDATA[
    /// Console.WriteLine("Hello,"
    ///    .AppendLineIf(Environment.NewLine.Length > 2, "Environment.NewLine is longer than two characters?!")
    ///    .AppendIf(true, " world!"));
    /// ]]>
    /// </code>
    /// </para>
    /// </remarks>
    public static class StringBuilderExtensions
    {
        /// <summary>
        /// Returns false and leaves sb unchanged for null, so callers can tell whether anything was
        /// appended; an empty string still returns true.
        /// </summary>
        public static bool TryAppend(this StringBuilder sb, string str)
        {
            if (str == null)
                return false;
            sb.Append(str);
            return true;
        }

        /// <summary>
        /// Checks Length at call time: an empty builder gets the value appended, otherwise the
        /// builder is returned as it is.
        /// </summary>
        public static StringBuilder AppendIfEmpty(this StringBuilder sb, string value)
        {
            return sb.Length == 0 ? sb.Append(value) : sb;
        }

        /// <summary>
        /// Writes only after something is already there: with sb empty nothing is added, and with
        /// sb holding "a" a value of ", " gives "a, ".
        /// </summary>
        public static StringBuilder AppendIfNonEmpty(this StringBuilder sb, string value)
        {
            return sb.Length > 0 ? sb.Append(value) : sb;
        }

        /// <summary>
        /// Char form of the same check, for example a single ',' separator.
        /// </summary>
        public static StringBuilder AppendIfNonEmpty(this StringBuilder sb, char ch)
        {
            return sb.Length > 0 ? sb.Append(ch) : sb;
        }

        /// <summary>
        /// Conditionally appends a specified string to a <see cref="StringBuilder"/>.
        /// </summary>
        /// <param name="sb"><see cref="StringBuilder"/> to append to.</param>
        /// <param name="condition">Condition to evaluate.</param>
        /// <param name="value">String to append.</param>
        /// <param name="elseValue">String to append else.</param>
        /// <returns><paramref name="sb"/>, to enable further chaining.</returns>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, string value, string elseValue = null)
        {
            // A null elseValue means nothing is written when the condition fails; a null value on
            // the true branch also appends nothing, as StringBuilder.Append(string) does.
            if (condition) sb.Append(value);
            else if (elseValue != null) sb.Append(elseValue);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, char value, char? elseValue = null)
        {
            // Value-typed overloads take a nullable elseValue, so HasValue rather than a null
            // check decides whether the false branch writes.
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, char[] value, char[] elseValue = null)
        {
            // A char[] goes to Append(char[]), which writes the characters themselves rather than
            // the array's type name.
            if (condition) sb.Append(value);
            else if (elseValue != null) sb.Append(elseValue);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, int value, int? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, uint value, uint? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, long value, long? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, ulong value, ulong? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        /// <summary>
        /// byte and sbyte append their numeric value as digits, not as a character.
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, byte value, byte? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        /// <summary>
        /// Appends bool.ToString(), that is "True" or "False".
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, bool value, bool? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, decimal value, decimal? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        /// <summary>
        /// Numbers are formatted by StringBuilder.Append with the current culture, so 1.5 may
        /// appear as "1,5".
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, double value, double? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, float value, float? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        /// <summary>
        /// Objects are appended through their ToString; elseValue is skipped only when it is null.
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, object value, object elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue != null) sb.Append(elseValue);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, sbyte value, sbyte? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, short value, short? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, ushort value, ushort? elseValue = null)
        {
            if (condition) sb.Append(value);
            else if (elseValue.HasValue) sb.Append(elseValue.Value);
            return sb;
        }

        /// <summary>
        /// Writes value repeatCount times, so ('-', 3) gives "---"; StringBuilder.Append rejects a
        /// negative count.
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, char value, int repeatCount)
        {
            if (condition) sb.Append(value, repeatCount);
            return sb;
        }

        /// <summary>
        /// The range is checked only when condition holds; a false condition never validates
        /// startIndex or charCount.
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, char[] value, int startIndex, int charCount)
        {
            if (condition) sb.Append(value, startIndex, charCount);
            return sb;
        }

        /// <summary>
        /// Appends count characters of value starting at startIndex, so ("hello", 1, 3) gives
        /// "ell".
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool condition, string value, int startIndex, int count)
        {
            if (condition) sb.Append(value, startIndex, count);
            return sb;
        }

        /// <summary>
        /// Formatting runs only when condition holds; the args are still evaluated by the caller
        /// either way.
        /// </summary>
        public static StringBuilder AppendFormatIf(this StringBuilder sb, bool condition, string format, params object[] args)
        {
            if (condition) sb.AppendFormat(format, args);
            return sb;
        }

        public static StringBuilder AppendLineIf(this StringBuilder sb, bool condition)
        {
            if (condition) sb.AppendLine();
            return sb;
        }

        /// <summary>
        /// Writes value followed by Environment.NewLine; a null value still adds the line break.
        /// </summary>
        public static StringBuilder AppendLineIf(this StringBuilder sb, bool condition, string value)
        {
            if (condition) sb.AppendLine(value);
            return sb;
        }

        /// <summary>
        /// Joins items with separator only between neighbours: ',' with "a", "b", "c" gives
        /// "a,b,c", a single item gives no separator, and null or empty items add nothing.
        /// </summary>
        public static StringBuilder AppendAggregate(this StringBuilder sb, char separator, IEnumerable<string> items)
        {
            if (items is not null)
            {
                using (var enumerator = items.GetEnumerator())
                {
                    // The first element is written without a separator and each later MoveNext
                    // prefixes one, so no trailing separator appears.
                    if (enumerator.MoveNext())
                        sb.Append(enumerator.Current);
                    while (enumerator.MoveNext())
                    {
                        sb.Append(separator);
                        // A null element appends nothing but keeps its separator, so "a", null,
                        // "b" gives "a,,b".
                        sb.Append(enumerator.Current);
                    }
                }
            }
            return sb;
        }

        /// <summary>
        /// Same join with a string separator; a null separator appends nothing between items.
        /// </summary>
        public static StringBuilder AppendAggregate(this StringBuilder sb, string separator, IEnumerable<string> items)
        {
            if (items is not null)
            {
                using (var enumerator = items.GetEnumerator())
                {
                    if (enumerator.MoveNext())
                        sb.Append(enumerator.Current);
                    while (enumerator.MoveNext())
                    {
                        sb.Append(separator);
                        sb.Append(enumerator.Current);
                    }
                }
            }
            return sb;
        }

        // NOTE: Additionally, we provide '+' append operator via similar struct wrapper which allows us to use various overloads we provide as if they were
        // available on the built-in string type itself.

        public static StringBuilderExtensions.InlineStringBuilder BeginInline(this string s) => new(new StringBuilder(s));
        /// <summary>
        /// Each string-side call seeds a new StringBuilder from s, so s itself is never changed; a
        /// null s starts an empty builder.
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder Append(this string s, string value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value));
        /// <summary>
        /// The false branch still returns a wrapper over a fresh builder holding s, so both
        /// branches give the same type.
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder AppendIf(this string s, bool condition, string value) => condition ? new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value)) : new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s));
        public static StringBuilderExtensions.InlineStringBuilder Append(this string s, int value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value));
        public static StringBuilderExtensions.InlineStringBuilder Append(this string s, double value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value));
        public static StringBuilderExtensions.InlineStringBuilder Append(this string s, char value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value));
        public static StringBuilderExtensions.InlineStringBuilder Append(this string s, object value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).Append(value));
        /// <summary>
        /// Starts the builder with s followed by Environment.NewLine.
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder AppendLine(this string s) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).AppendLine());
        public static StringBuilderExtensions.InlineStringBuilder AppendLine(this string s, string value) => new StringBuilderExtensions.InlineStringBuilder(new StringBuilder(s).AppendLine(value));

        /// <summary>
        /// Wrapper overloads write into the shared builder and return the same wrapper; because the
        /// struct copies only the reference, every copy sees the appended text.
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, string value)
        {
            sbw.StringBuilder.Append(value);
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder AppendIf(this StringBuilderExtensions.InlineStringBuilder sbw, bool condition, string value)
        {
            // A false condition leaves the builder untouched and returns the same wrapper.
            if (condition) sbw.StringBuilder.Append(value);
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, int value)
        {
            sbw.StringBuilder.Append(value);
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, double value)
        {
            sbw.StringBuilder.Append(value);
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, char value)
        {
            sbw.StringBuilder.Append(value);
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, object value)
        {
            sbw.StringBuilder.Append(value);
            return sbw;
        }

        /// <summary>
        /// Enum values are appended by name through ToString, so DayOfWeek.Monday gives "Monday".
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder Append(this StringBuilderExtensions.InlineStringBuilder sbw, Enum value)
        {
            sbw.StringBuilder.Append(value.ToString());
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder AppendLine(this StringBuilderExtensions.InlineStringBuilder sbw)
        {
            sbw.StringBuilder.AppendLine();
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder AppendLine(this StringBuilderExtensions.InlineStringBuilder sbw, string value)
        {
            sbw.StringBuilder.AppendLine(value);
            return sbw;
        }

        /// <summary>
        /// Adds a line break only when condition holds; the wrapper is returned either way for
        /// chaining.
        /// </summary>
        public static StringBuilderExtensions.InlineStringBuilder AppendLineIf(this StringBuilderExtensions.InlineStringBuilder sbw, bool condition)
        {
            if (condition) sbw.StringBuilder.AppendLine();
            return sbw;
        }

        public static StringBuilderExtensions.InlineStringBuilder AppendLineIf(this StringBuilderExtensions.InlineStringBuilder sbw, bool condition, string value)
        {
            if (condition) sbw.StringBuilder.AppendLine(value);
            return sbw;
        }

        /// <summary>
        /// Holds only a StringBuilder reference, so copying the struct is cheap and all copies
        /// share one buffer.
        /// </summary>
        public readonly struct InlineStringBuilder
        {
            public readonly StringBuilder StringBuilder;

            public InlineStringBuilder(StringBuilder stringBuilder) => this.StringBuilder = stringBuilder;

            /// <summary>
            /// Materializes the builder's current text; later appends are not reflected in a string
            /// already returned.
            /// </summary>
            public override string ToString() => this.StringBuilder.ToString();
            /// <summary>
            /// The hash comes from the builder object itself, not from its text.
            /// </summary>
            public override int GetHashCode() => this.StringBuilder.GetHashCode();

            /// <summary>
            /// Two wrappers compare through the StringBuilder-typed Equals overload. Anything else,
            /// a plain StringBuilder included, goes to Equals(object), which StringBuilder does not
            /// override, so it matches only the same instance.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is StringBuilderExtensions.InlineStringBuilder wrapper)
                    return this.StringBuilder.Equals(wrapper.StringBuilder);
                return this.StringBuilder.Equals(obj);
            }

            /// <summary>
            /// Lets a wrapper be passed wherever a StringBuilder is expected, sharing the same
            /// instance.
            /// </summary>
            public static implicit operator StringBuilder(StringBuilderExtensions.InlineStringBuilder wrapper) => wrapper.StringBuilder;

            /// <summary>
            /// Converting to string calls ToString each time, building a new string from the
            /// current contents.
            /// </summary>
            public static implicit operator string(StringBuilderExtensions.InlineStringBuilder wrapper) => wrapper.ToString();
            /// <summary>
            /// + appends to the shared builder rather than producing a new one: after var w =
            /// "a".BeginInline(); var v = w + "b";, both w and v read "ab".
            /// </summary>
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, string s) => x.Append(s);
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, char c) => x.Append(c);
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, int i) => x.Append(i);
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, double d) => x.Append(d);
            /// <summary>
            /// An enum operand binds to this overload rather than the object one, since Enum is the
            /// more specific conversion.
            /// </summary>
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, Enum e) => x.Append(e);
            public static StringBuilderExtensions.InlineStringBuilder operator +(StringBuilderExtensions.InlineStringBuilder x, object obj) => x.Append(obj);

            /// <summary>
            /// Equality delegates to Equals, so == between wrappers follows the same overload
            /// choice.
            /// </summary>
            public static bool operator ==(InlineStringBuilder left, InlineStringBuilder right) => left.Equals(right);
            public static bool operator !=(InlineStringBuilder left, InlineStringBuilder right) => !left.Equals(right);
        }
    }
}
