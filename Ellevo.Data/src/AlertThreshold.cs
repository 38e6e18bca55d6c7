/*
 * Holds a ValueOrField and a ThresholdAmount set once by the constructor and compares thresholds
 * by both parts, hashing the same pair so equal thresholds match as dictionary or set keys.
 */
using QuadeRex;

namespace Ellevo.Data
{
  public class AlertThreshold
  {
    public AlertThreshold(ValueOrField value, ThresholdAmount amount)
    {
      Value = value;
      Amount = amount;
    }

    public ValueOrField Value { get; private set; }

    public ThresholdAmount Amount { get; private set; }

    public override bool Equals(object obj)
    {
      return Equals(obj as AlertThreshold);
    }

    public bool Equals(AlertThreshold other)
    {
      return other != null && Equals(Value, other.Value) && Equals(Amount, other.Amount);
    }

    public override int GetHashCode()
    {
      return HashCodeUtils.Combine(Value, Amount);
    }
  }
}
