/*
 * Chooses automatic, peak or off-peak periods, each with a DisplayNameEx label.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data.Curve
{
  public enum CurveIsoPeriod
  {
    [DisplayNameEx("Automatic")]
    Automatic,
    [DisplayNameEx("Peak")]
    OnPeak,
    [DisplayNameEx("Off-Peak")]
    OffPeak
  }
}
