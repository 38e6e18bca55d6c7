/*
 * Immutable description of one forward-curve subscription: symbol, value type, date, version,
 * conversions, time zone, the settle flag and the empty-tenor filter. GetHashCode combines all
 * eight properties and ToString joins them with "|". Two instances that agree on every property
 * therefore hash alike and print alike.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.NewRtd;

internal sealed partial class ForwardCurveSubscriptionInfo : IEquatable<ForwardCurveSubscriptionInfo>
{
    public ForwardCurveSubscriptionInfo(string symbol, int type, string forDate, CurveVersionLabel curveVersion, Conversions conversions,
        TimeZoneDisplay timeZone, bool alwaysShowSettle, EmptyTenorsFilter? filter)
    {
        Symbol = symbol;
        Type = type;
        ForDate = forDate;
        Version = curveVersion;
        Conversions = conversions;
        TimeZone = timeZone;
        AlwaysShowSettle = alwaysShowSettle;
        // A null filter is stored as the default EmptyTenorsFilter value.
        IncludeEmptyTenors = filter.GetValueOrDefault();
    }

    public string Symbol { get; }

    public int Type { get; }

    public string ForDate { get; }

    public CurveVersionLabel Version { get; }

    public Conversions Conversions { get; }

    public TimeZoneDisplay TimeZone { get; }

    public bool AlwaysShowSettle { get; }

    public EmptyTenorsFilter IncludeEmptyTenors { get; }

    /// <summary>
    /// Any object that is not a ForwardCurveSubscriptionInfo reaches the typed overload as null.
    /// </summary>
    public override bool Equals(object obj) => Equals(obj as ForwardCurveSubscriptionInfo);

    public override int GetHashCode() =>
        HashCodeUtils.Combine(Symbol, Type, ForDate, Version, Conversions, TimeZone, AlwaysShowSettle, IncludeEmptyTenors);

    public override string ToString() =>
        $"{Symbol}|{Type}|{ForDate}|{Version}|{Conversions}|{TimeZone}|{AlwaysShowSettle}|{IncludeEmptyTenors}";
}
