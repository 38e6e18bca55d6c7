/*
 * Holds a lead or lag setting as a type plus a period count, and converts it into a TargetLeadLag.
 * Equality and hashing use both values. Ordering sorts by type and then by periods, and the
 * operators rank null below any instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using QuadeRex;

namespace Ellevo.Data;

public sealed class LeadLagOptions : IComparable<LeadLagOptions>
{
    /// <summary>
    /// Periods is stored as given, and nothing in this class checks it against MaxDays or MaxWeeks.
    /// </summary>
    public LeadLagOptions(LeadLagType type, int periods)
    {
        Type = type;
        Periods = periods;
    }

    public const int MaxDays = 120;
    public const int MaxWeeks = 17;

    public LeadLagType Type { get; init; }
    public int Periods { get; init; }

    public override bool Equals(object? obj) => ReferenceEquals(this, obj) || obj is LeadLagOptions other && EqualsInternal(other);

    public bool Equals(LeadLagOptions? other) => ReferenceEquals(this, other) || other is not null && EqualsInternal(other);

    private bool EqualsInternal(LeadLagOptions other) => Type == other.Type && Periods == other.Periods;

    public override int GetHashCode() => HashCodeUtils.Combine(Type.GetHashCode(), Periods);

    public int CompareTo(LeadLagOptions? other)
    {
        if (other is null)
        {
            return 1;
        }

        var typeCompare = Type.CompareTo(other.Type);
        // Periods decides only when the types are equal, so the same type with 3 and 5 periods
        // gives a negative result.
        return typeCompare == 0 ? Periods.CompareTo(other.Periods) : typeCompare;
    }

    public bool TryGetTargetLeadLag([NotNullWhen(true)] out TargetLeadLag? targetLeadLag)
    {
        // Building the target cannot fail here, so this method always returns true with a non-null
        // value.
        targetLeadLag = new TargetLeadLag(Type, Periods);
        return true;
    }

    /// <summary>
    /// Writes the enum member name of Type, a colon, then Periods.
    /// </summary>
    public override string ToString() => $"{Type}:{Periods}";

    public static bool operator ==(LeadLagOptions? left, LeadLagOptions? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(LeadLagOptions? left, LeadLagOptions? right) => !(left == right);

    public static bool operator <(LeadLagOptions? left, LeadLagOptions? right) => left is not null ? left.CompareTo(right) < 0 : right is not null;

    public static bool operator <=(LeadLagOptions? left, LeadLagOptions? right) => left is null || left.CompareTo(right) <= 0;

    public static bool operator >(LeadLagOptions? left, LeadLagOptions? right) => left is not null && left.CompareTo(right) > 0;

    public static bool operator >=(LeadLagOptions? left, LeadLagOptions? right) => left is not null ? left.CompareTo(right) >= 0 : right is null;
}
