/*
 * Pairs an optional numeric code with a name. Two instances are equal only when both the code and
 * the name match, and the hash combines the same two values so it stays consistent with Equals.
 */
using System;
using QuadeRex;

namespace Ellevo.Data
{
    public class CurveValueType : IEquatable<CurveValueType>
    {
        private readonly int? _code;
        private readonly string _name;

        public CurveValueType(int? code, string name)
        {
            _name = name;
            _code = code;
        }

        public int? Code => _code;
        public string Name => _name;

        #region Equality Members and Overrides
        public override bool Equals(object obj)
        {
            return Equals(obj as CurveValueType);
        }
        public bool Equals(CurveValueType other)
        {
            // Null codes equal each other. The names are compared with string equality, which is
            // ordinal and case-sensitive, so "Base" and "base" differ.
            return other != null && _code == other._code && _name == other._name;
        }
        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(_code, _name);
        }
        #endregion Equality Members and Overrides
    }
}
