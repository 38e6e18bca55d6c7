namespace Ellevo.Data.Curve
{
  public interface RollRule
  {
    T Accept<T>(Ellevo.Data.Curve.RollRuleVisitor<T> visitor);
  }
}
