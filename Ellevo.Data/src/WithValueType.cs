namespace Ellevo.Data
{
  public interface WithValueType 
  {
    // String value type is not too interesting, but can be loaded,
    // Typically differences between standard types are negligible.
    // It is like float7, double13. We are aware of the error introduced
    // by converting higher precision decimal number into a smaller precision
    // double value + all the other aspects. Just use double as an option
    // kind of always.
    Ellevo.Data.FieldValueType FieldValueType { get; }
  }
}
