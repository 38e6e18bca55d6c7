namespace Storm
{
    /// <summary>
    /// A value given to a formula: a date literal, a cell reference or the latest value.
    /// </summary>
    public abstract class ValueExpression
    {
    }
}
