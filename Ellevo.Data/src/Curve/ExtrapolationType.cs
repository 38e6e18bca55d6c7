/*
 * Lists extrapolation methods, from none through last value, percentage, absolute value, seasonal
 * and trend, each with a DisplayNameEx label; None is the zero default.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data.Curve
{
  public enum ExtrapolationType
  {
    [DisplayNameEx("No extrapolation")]
    None,
    [DisplayNameEx("Last value")]
    Last,
    [DisplayNameEx("By percentage")]
    Percent,
    [DisplayNameEx("By absolute value")]
    Value,
    [DisplayNameEx("Seasonal extrapolation")]
    Seasonal,
    [DisplayNameEx("Trend extrapolation")]
    Trend
  }
}
