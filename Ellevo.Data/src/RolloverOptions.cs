/*
 * Holds a rollover rule given either as a number of days or as a symbol, and turns it into a
 * TargetRollover. Each constructor sets only one of the two and leaves the other null. Equality,
 * hashing and ordering all account for both properties. IsValid reports whether any usable value
 * was set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using QuadeRex;

namespace Ellevo.Data;

public sealed class RolloverOptions : IComparable<RolloverOptions>
{
    public RolloverOptions(int days)
    {
        Days = days;
    }

    public RolloverOptions(string symbol)
    {
        RolloverSymbol = symbol;
    }

    public int? Days { get; }
    public string? RolloverSymbol { get; }

    public override bool Equals(object? obj) => ReferenceEquals(this, obj) || obj is RolloverOptions other && EqualsInternal(other);

    public bool Equals(RolloverOptions? other) => ReferenceEquals(this, other) || other is not null && EqualsInternal(other);

    private bool EqualsInternal(RolloverOptions other) => Days == other.Days && RolloverSymbol == other.RolloverSymbol;

    public override int GetHashCode()
    {
        // The hash uses Days when it is present, otherwise the symbol's hash, and -1 when both are
        // null, so equal instances get equal hashes.
        return Days.HasValue ? Days.GetHashCode() : RolloverSymbol?.GetHashCode() ?? -1;
    }

    public int CompareTo(RolloverOptions? other)
    {
        if (other is null)
        {
            return 1;
        }

        // Nullable.Compare puts a null Days first, so symbol-based options sort before day-based
        // ones. Symbols then compare ordinally.
        var daysComparison = Nullable.Compare(Days, other.Days);
        return daysComparison != 0
            ? daysComparison
            : StringComparer.Ordinal.Compare(RolloverSymbol, other.RolloverSymbol);
    }

    public bool IsValid() => Days.HasValue || !string.IsNullOrEmpty(RolloverSymbol);

    public bool TryGetTargetRollover([NotNullWhen(true)] out TargetRollover? targetRollover)
    {
        // Days wins when it is present. An empty symbol counts as unset, so new
        // RolloverOptions("") returns false here and also fails IsValid.
        if (Days is not null)
        {
            targetRollover = new TargetRollover(Days.Value);
            return true;
        }
        else if (!string.IsNullOrEmpty(RolloverSymbol))
        {
            targetRollover = new TargetRollover(RolloverSymbol);
            return true;
        }

        targetRollover = null;
        return false;
    }

    /// <summary>
    /// Gives "Days: 5" for five days, otherwise the symbol, or "None" when the symbol is null.
    /// </summary>
    public override string ToString() => Days is not null ? $"Days: {Days.Value}" : RolloverSymbol ?? "None";

    public static bool operator ==(RolloverOptions? left, RolloverOptions? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(RolloverOptions? left, RolloverOptions? right) => !(left == right);

    public static bool operator <(RolloverOptions? left, RolloverOptions? right) => left is not null ? left.CompareTo(right) < 0 : right is not null;

    public static bool operator <=(RolloverOptions? left, RolloverOptions? right) => left is null || left.CompareTo(right) <= 0;

    public static bool operator >(RolloverOptions? left, RolloverOptions? right) => left is not null && left.CompareTo(right) > 0;

    public static bool operator >=(RolloverOptions? left, RolloverOptions? right) => left is not null ? left.CompareTo(right) >= 0 : right is null;
}
