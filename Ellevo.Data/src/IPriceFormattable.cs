namespace Ellevo.Data
{
    /// <summary>
    /// Something that can format a price
    /// </summary>
    public interface IPriceFormattable
    {
        string Format(double price, PriceFormatType formatType, string overrideFormat = null, bool separateThousands = false);
    }
}
