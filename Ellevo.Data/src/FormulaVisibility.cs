/*
 * Wraps a formula-visibility name as a string-valued symbol parameter that renders, serializes and
 * prints as that raw string and compares by ordinal string equality. Values built from the enum
 * store its member name, which SymbolEntityExtensions.GetFormulaVisibility turns back into the
 * enum with Enum.Parse.
 */
namespace Ellevo.Data
{
    using System;

    [Serializable]
    public class FormulaVisibility : TypedParameter<string>, IEquatable<FormulaVisibility>, ConversionParameter
    {
        private readonly string _visibility;

        public FormulaVisibility(string visibility) => _visibility = visibility;
        /// <summary>
        /// Stores the enum member name, e.g. Private becomes "Private", so the value round-trips
        /// through Serialize, TryParse and Enum.Parse.
        /// </summary>
        public FormulaVisibility(UserDefinedFormulaVisibility visibility) : this(visibility.ToString())
        { }


        public static FormulaVisibility FromVisibility(UserDefinedFormulaVisibility visibility)
        {
            return new FormulaVisibility(visibility);
        }

        public string Value => _visibility;

        public string Serialize() => _visibility;

        void Parameter.RenderToString(System.Text.StringBuilder sb)
        {
            sb.Append(_visibility);
        }

        public static bool TryParse(string s, out FormulaVisibility visibility)
        {
            visibility = null;
            if (s == null)
            {
                return false;
            }

            // Only leading whitespace is removed, so " Public " becomes "Public ", and an empty
            // string still parses to an empty value.
            s = s.TrimStart();
            visibility = new FormulaVisibility(s);
            return true;
        }

        /// <summary>
        /// Registered in ParameterHelpers under the name FormulaVisibility; it yields null only for
        /// null input.
        /// </summary>
        internal static FormulaVisibility Parse(string s, IFormatProvider formatProvider)
        {
            if (TryParse(s, out var visibility))
            {
                return visibility;
            }
            return null;
        }

        public override string ToString() => _visibility;

        public override bool Equals(object obj) => Equals(obj as FormulaVisibility);
        public bool Equals(FormulaVisibility other)
        {
            if (other is null)
                return false;

            return string.Equals(this._visibility, other._visibility);
        }

        public override int GetHashCode() => _visibility.GetHashCode();
    }
}
