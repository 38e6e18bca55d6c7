/*
 * Wraps a curve version label name with trimming and ordinal equality, and treats the name FINAL
 * as the final version.
 */
#nullable enable

using System;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data;

public readonly struct CurveVersionLabel : IEquatable<CurveVersionLabel>
{
#region Constructors

    public CurveVersionLabel(string? name)
    {
        ExceptionHelpers.ThrowIfNull(name, nameof(name));

        // Spaces and double quotes are trimmed from both ends, so a quoted "FINAL" becomes FINAL
        // and IsFinal is true.
        Name = name?.Trim([' ', '"']) ?? FinalName;
    }

#endregion

    #region Public Properties

    public bool IsFinal => FinalName == Name;

    #endregion

#region Public fields

    // Name of the final curve version
    public const string FinalName = "FINAL";

    public readonly string Name;

    public static readonly CurveVersionLabel Final = new(FinalName);

#endregion

    #region Operators

    public static bool operator==(in CurveVersionLabel lhs, in CurveVersionLabel rhs) => lhs.Equals(in rhs);
    public static bool operator!=(in CurveVersionLabel lhs, in CurveVersionLabel rhs) => !lhs.Equals(in rhs);

#endregion

#region Implementation of IEquatable<CurveVersionLabel>

    public bool Equals(CurveVersionLabel other) => Equals(in other);

    /// <summary>
    /// The comparison is case-sensitive and ordinal, so final and FINAL are different labels.
    /// </summary>
    public bool Equals(in CurveVersionLabel other) => Name == other.Name;

#endregion

    public override bool Equals(object? obj) => (obj is CurveVersionLabel other) && Equals(in other);

    /// <summary>
    /// The final label always hashes to 0, while other labels hash their name through
    /// GetHashCodeSafe.
    /// </summary>
    public override int GetHashCode() => !IsFinal ? HashCodeUtils.GetHashCodeSafe(Name, 0) : default;

    public override string ToString() => Name;
}
