/*
 * Two-valued enum telling Business apart from Holiday, with Business as the zero default.
 */
namespace Ellevo.Data.Curve
{
  public enum CurveIsoType
  {
    Business,
    Holiday
  }
}
