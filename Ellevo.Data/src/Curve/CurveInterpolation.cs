/*
 * Lists curve interpolation modes plus two aggregation modes, each carrying a readable
 * DisplayNameEx label.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data.Curve
{
  public enum CurveInterpolation
  {
    /// <summary>
    /// None is value 0, so it is the enum default.
    /// </summary>
    [DisplayNameEx("No interpolation")]
    None,
    [DisplayNameEx("Step interpolation")]
    Step,
    [DisplayNameEx("Linear interpolation")]
    Linear,
    [DisplayNameEx("Cubic interpolation")]
    Cubic,
    [DisplayNameEx("Monthly aggregation")]
    Monthly,
    [DisplayNameEx("Intraday aggregation")]
    Intraday
  }
}
