/*
 * Six roll functions: Day, Business and Month, each with a Prev counterpart.
 */
namespace Ellevo.Data.Curve
{
  public enum RollRuleFunction
  {
    Day,
    Business,
    Month,
    PrevDay,
    PrevBusiness,
    PrevMonth
  }
}
