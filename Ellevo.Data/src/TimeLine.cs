/*
 * Iterable sequence of DateTime values that can also be iterated from a given time and compared
 * with another TimeLine; its events report changes, a new LastTime and a new EffectiveAggregation.
 */
using QuadeRex;
using System;

namespace Ellevo.Data
{
  public interface TimeLine : QuadeRex.Iterable<System.DateTime>, System.IEquatable<Ellevo.Data.TimeLine>
  {
    event System.Action<Ellevo.Data.TimeLine, System.DateTime, System.DateTime> Changed;
    event System.Action<Ellevo.Data.TimeLine> LastTimeChanged;
    event System.Action<Ellevo.Data.TimeLine> EffectiveAggregationChanged;
    System.DateTime LastTime { get; }
    QuadeRex.Iterator<System.DateTime> From(System.DateTime dt);
    Ellevo.Data.Aggregation EffectiveAggregation { get; }
  }
}
