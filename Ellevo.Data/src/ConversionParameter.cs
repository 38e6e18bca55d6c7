namespace Ellevo.Data
{
    /// <summary>
    /// A parameter that converts the values of a symbol (currency, unit...).
    /// </summary>
    public interface ConversionParameter : Parameter
    {
    }
}
