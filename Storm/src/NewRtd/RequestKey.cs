/*
 * Identifies one server query by symbol request and date range without the field, so pages for
 * several fields of one symbol and range map to the same pending request.
 */
using System;

using QuadeRex;
using QuadeRex.Diagnostics;

namespace Storm.NewRtd;

sealed class RequestKey : IEquatable<RequestKey>
{
    public RequestKey(SymbolRequest symbolRequest, DateTime from, DateTime to)
    {
        symbolRequest.ThrowIfNull(nameof(symbolRequest));
        RequestSpec = symbolRequest;
        From = from;
        To = to;
    }

    public SymbolRequest RequestSpec { get; }
    public DateTime From { get; }
    public DateTime To { get; }

    public override bool Equals(object? obj) {
        return obj is RequestKey other && Equals(other);
    }

    bool IEquatable<RequestKey>.Equals(RequestKey other) => Equals(other);

    /// <summary>
    /// DailyHistoryPageStorage always passes the first and last day of a year, so all fields of one
    /// symbol in a year compare equal here.
    /// </summary>
    public bool Equals(in RequestKey other) {
        return
            (RequestSpec == other.RequestSpec) &&
            (From == other.From) &&
            (To == other.To);
    }

    public override int GetHashCode() {
        return HashCodeUtils.Combine(
            RequestSpec.GetHashCode(),
            From.GetHashCode(),
            To.GetHashCode()
        );
    }
    /// <summary>
    /// Unlike PageKey, prints the dates in the default format, times included.
    /// </summary>
    public override string ToString() {
        return $"{RequestSpec} {From}-{To}";
    }
}
