/*
 * Parses and holds an ISO time-block setting, which is either a named block type or an hour range.
 * Instances come only from the three Make factories. Each factory returns null instead of throwing
 * when the input cannot become a valid value, so callers must check for null. Equality, hashing
 * and ordering all use the same triple of IsoType, From and To. TryGetTargetIsoOptions turns the
 * value into a TargetIsoOptions.
 */
using System;
using QuadeRex;
using QuadeRex.Reflection;

namespace Ellevo.Data;

public sealed class ISOParams : IComparable<ISOParams>
{
    public ISOType IsoType { get; }
    public int From { get; }
    public int To { get; }

    /// <summary>
    /// Named blocks leave From and To at zero, so any two instances of the same named type are
    /// equal.
    /// </summary>
    private ISOParams(ISOType type)
    {
        IsoType = type;
    }

    private ISOParams(int from, int to)
    {
        IsoType = ISOType.Range;
        From = from;
        To = to;
    }

    public static ISOParams? Make(string isoParams)
    {
        // The input is lowered first, so "PEAK" and "p" both give Peak. A null string throws here.
        switch (isoParams.ToLowerInvariant())
        {
            case "all" or "a":
                return new ISOParams(ISOType.All);
            case "peak" or "p":
                return new ISOParams(ISOType.Peak);
            case "off-peak" or "offpeak" or "o":
                return new ISOParams(ISOType.OffPeak);
            case "7x8":
                return new ISOParams(ISOType._7X8);
            case "7x16":
                return new ISOParams(ISOType._7X16);
            case "5x8":
                return new ISOParams(ISOType._5X8);
            case "2x8":
                return new ISOParams(ISOType._2X8);
            case "5x24":
                return new ISOParams(ISOType._5X24);
            case "2x24":
                return new ISOParams(ISOType._2X24);
            case "2x16":
                return new ISOParams(ISOType._2X16);
            default:
                // Any other input must be exactly two integers joined by one hyphen. For example,
                // "6-22" gives a range from 6 to 22, while "-1-5" splits into three parts and
                // yields null.
                var values = isoParams.Split('-');
                return values is { Length: 2 }
                       && int.TryParse(values[0], out var from)
                       && int.TryParse(values[1], out var to)
                       && IsRangeValid(from, to)
                           ? new ISOParams(from, to)
                           : null;
        }
    }

    public static ISOParams? Make(ISOType type)
    {
        // Range is refused here because a range needs its hours, which only the int overload
        // takes.
        return type is ISOType.Range ? null : new ISOParams(type);
    }

    public static ISOParams? Make(int from, int to)
    {
        return IsRangeValid(from, to) ? new ISOParams(from, to) : null;
    }

    public override bool Equals(object? obj) => ReferenceEquals(this, obj) || obj is ISOParams other && EqualsInternal(other);

    public bool Equals(ISOParams? other) => ReferenceEquals(this, other) || other is not null && EqualsInternal(other);

    private bool EqualsInternal(ISOParams other) => IsoType == other.IsoType && From == other.From && To == other.To;

    public override int GetHashCode()
    {
        return HashCodeUtils.Combine(IsoType.GetHashCode(), From, To);
    }

    public int CompareTo(ISOParams? other)
    {
        if (other is null)
        {
            return 1;
        }

        // Ordering goes by IsoType first, then From, then To, which are the same fields that
        // EqualsInternal compares.
        var typeCompare = IsoType.CompareTo(other.IsoType);
        if (typeCompare != 0)
            return typeCompare;

        var fromCompare = From.CompareTo(other.From);
        if (fromCompare != 0)
            return fromCompare;

        return To.CompareTo(other.To);
    }

    public bool TryGetTargetIsoOptions(out TargetIsoOptions targetIsoOptions)
    {
        if (IsoType is ISOType.Range)
        {
            // Both branches succeed, so every instance returns true.
            targetIsoOptions = new TargetIsoOptions(from: From, to: To);
            return true;
        }
        else
        {
            targetIsoOptions = new TargetIsoOptions(type: IsoType);
            return true;
        }
    }

    public override string ToString() =>
        IsoType is ISOType.Range
            ? $"Range: {From}-{To}"
            : IsoType.ToDisplayName();

    private static bool IsRangeValid(int from, int to)
    {
        // Valid hours are 0 through 23. Each end is checked on its own, so "22-6" passes with From
        // greater than To.
        const int LowerBound = 0;
        const int UpperBound = 24;

        return from is >= LowerBound and < UpperBound
               && to is >= LowerBound and < UpperBound;
    }

    public static bool operator ==(ISOParams? left, ISOParams? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(ISOParams? left, ISOParams? right) => !(left == right);

    /// <summary>
    /// These operators rank null below any instance and treat two nulls as equal, consistent with
    /// CompareTo returning 1 for a null other.
    /// </summary>
    public static bool operator <(ISOParams? left, ISOParams? right) => left is not null ? left.CompareTo(right) < 0 : right is not null;

    public static bool operator <=(ISOParams? left, ISOParams? right) => left is null || left.CompareTo(right) <= 0;

    public static bool operator >(ISOParams? left, ISOParams? right) => left is not null && left.CompareTo(right) > 0;

    public static bool operator >=(ISOParams? left, ISOParams? right) => left is not null ? left.CompareTo(right) >= 0 : right is null;
}
