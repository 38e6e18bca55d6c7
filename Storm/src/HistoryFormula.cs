/*
 * Describes a history data request as an immutable value with member-wise equality, so equal
 * formulas can be matched or used as dictionary keys. EqualsWithoutDate compares every member
 * except the bar date, and full equality adds the bar date on top.
 */
#nullable enable

using System;
using QuadeRex;
using Ellevo.Data;

namespace Storm;

public sealed class HistoryFormula : IEquatable<HistoryFormula>
{
    public string? Field { get; init; }
    public SymbolData? SymbolData { get; init; }
    public BarDate? BarDate { get; init; }
    /// <summary>
    /// Derived from SymbolData, so it takes no separate part in equality or hashing.
    /// </summary>
    public string? Symbol => SymbolData?.Symbol;
    public int? Compression { get; init; }
    public bool IsStatic { get; init; }
    public FieldAggregationMethod AggregationMethod { get; init; }

    public override bool Equals(object? obj)
    {
        return ReferenceEquals(this, obj) || obj is HistoryFormula formula && EqualsInternal(formula);
    }

    public bool Equals(HistoryFormula? other)
    {
        return ReferenceEquals(this, other) || other is not null && EqualsInternal(other);
    }

    public bool EqualsWithoutDate(HistoryFormula other)
    {
        return Field == other.Field && Equals(SymbolData, other.SymbolData) && Compression == other.Compression && IsStatic == other.IsStatic && AggregationMethod == other.AggregationMethod;
    }
    
    private bool EqualsInternal(HistoryFormula other)
    {
        return EqualsWithoutDate(other) && Equals(BarDate, other.BarDate);
    }

    /// <summary>
    /// Hashes the same six members that EqualsInternal compares, so equal formulas get equal
    /// hashes; a null Compression hashes like 0.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCodeUtils.Combine(
            HashCodeUtils.Combine(Field?.GetHashCode() ?? 0, SymbolData?.GetHashCode() ?? 0, BarDate?.GetHashCode() ?? 0),
            HashCodeUtils.Combine(Compression ?? 0, IsStatic.GetHashCode(), (int) AggregationMethod));
    }
}
