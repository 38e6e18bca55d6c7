/*
 * Step sizes for extrapolation; the singular members carry plural DisplayNameEx labels.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data.Curve
{
  public enum ExtrapolationPeriod
  {
    [DisplayNameEx("Months")]
    Month,
    [DisplayNameEx("Quarters")]
    Quarter,
    [DisplayNameEx("Years")]
    Year
  }
}
