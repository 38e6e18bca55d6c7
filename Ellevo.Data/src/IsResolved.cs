/*
 * Represents a resolved/unresolved flag as a symbol parameter that implements
 * NonSignificantParameter, so ParameterHelpers.IsSignificant reports false for it. It serializes
 * as "true"/"false", parses those words case-insensitively, renders nothing and prints
 * "Resolved"/"Unresolved"; IsResolvedParameterHelpers hands out two shared instances.
 */
namespace Ellevo.Data
{
    using System;

    [Serializable]
    public sealed class IsResolved : TypedParameter<bool>, IEquatable<IsResolved>, NonSignificantParameter
    {
        public IsResolved(bool value) => Value = value;

        public bool Value { get; }

        /// <summary>
        /// Appends nothing, so GetRenderedString yields an empty string for this parameter.
        /// </summary>
        void Parameter.RenderToString(System.Text.StringBuilder sb) { }

        string Parameter.Serialize() => (Value) ? "true" : "false";

        public static bool TryParse(string s, out IsResolved isResolved)
        {
            isResolved = null;
            if (s == null)
            {
                return false;
            }

            // Ordinal case-insensitive match, so "TRUE" and "False" parse while "1", "yes" or a
            // padded " true" return false.
            if ("true".Equals(s, StringComparison.OrdinalIgnoreCase))
            {
                isResolved = new IsResolved(true);
                return true;
            }
            else if ("false".Equals(s, StringComparison.OrdinalIgnoreCase))
            {
                isResolved = new IsResolved(false);
                return true;
            }

            return false;
        }

        internal static IsResolved Parse(string s, IFormatProvider formatProvider)
        {
            if (TryParse(s, out var isResolved))
            {
                return isResolved;
            }
            return null;
        }

        public override string ToString() => (Value) ? "Resolved" : "Unresolved";

        public override bool Equals(object obj)
        {
            if (obj is IsResolved other)
            {
                return Equals(other);
            }
            return false;
        }

        public bool Equals(IsResolved other)
        {
            if (this == other) { return true; }
            // For a null other, other?.Value is a null bool?, which never equals Value, so the
            // result is false.
            return (other?.Value) == Value;
        }

        #region Hashing

        public override int GetHashCode() => (Value) ? 1 : 0;

        #endregion
    }

    public static class IsResolvedParameterHelpers
    {
        /// <summary>
        /// Returns one of the two cached instances, so repeated calls share objects instead of
        /// allocating.
        /// </summary>
        public static IsResolved Get(bool isResolved) => (isResolved) ? Resolved : Unresolved;
        public static IsResolved Resolved { get; } = new IsResolved(true);
        public static IsResolved Unresolved { get; } = new IsResolved(false);
    }
}
