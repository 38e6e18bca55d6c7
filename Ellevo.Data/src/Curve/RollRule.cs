/*
 * Abstract roll rule; Accept dispatches to a typed RollRuleVisitor.
 */
namespace Ellevo.Data.Curve
{
  public abstract class RollRule
  {
    public abstract T Accept<T>(Ellevo.Data.Curve.RollRuleVisitor<T> visitor);
  }
}
