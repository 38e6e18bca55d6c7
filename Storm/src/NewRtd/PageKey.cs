/*
 * Identifies one history page by symbol request, field and date range, with value equality so it
 * can key the page and counter dictionaries.
 */
using System;

using QuadeRex;
using QuadeRex.Diagnostics;
using Storm.DataSource;

namespace Storm.NewRtd;

sealed class PageKey : IEquatable<PageKey>
{
    public PageKey(SymbolRequest sub, FieldKey field, DateTime from, DateTime to)
    {
        // Rejecting a null request here lets Equals and GetHashCode use Sub without checks.
        sub.ThrowIfNull(nameof(sub));
        Sub = sub;
        Field = field;
        From = from;
        To = to;
    }

    public SymbolRequest Sub { get; }
    public FieldKey Field { get; }
    public DateTime From { get; }
    public DateTime To { get; }

    public override bool Equals(object? obj) {
        return obj is PageKey other && Equals(other);
    }

    bool IEquatable<PageKey>.Equals(PageKey other) => Equals(other);

    public bool Equals(in PageKey other) {
        return
            (Sub == other.Sub) &&
            (Field == other.Field) &&
            (From == other.From) &&
            (To == other.To);
    }

    /// <summary>
    /// Hashes the same four members that Equals compares, so equal keys hash equally.
    /// </summary>
    public override int GetHashCode() {
        return HashCodeUtils.Combine(
            Sub.GetHashCode(),
            Field.GetHashCode(),
            From.GetHashCode(),
            To.GetHashCode()
        );
    }
    public override string ToString() {
        // Dates use the short date format, so times are left out.
        return $"{Sub}-{Field} / {From:d}-{To:d}";
    }
}
