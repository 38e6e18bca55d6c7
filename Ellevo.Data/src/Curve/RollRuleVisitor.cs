/*
 * Generic visitor with one Visit method for each of four roll rule node kinds, each returning T.
 */
namespace Ellevo.Data.Curve
{
  public interface RollRuleVisitor<T>
  {
    T VisitInput(Ellevo.Data.Curve.Input input);
    T VisitLast(Ellevo.Data.Curve.LastFunction last);
    T VisitOffset(Ellevo.Data.Curve.OffsetFunction offset);
    T VisitDayOfWeek(Ellevo.Data.Curve.DayOfWeekFunction dayOfWeek);
  }
}
