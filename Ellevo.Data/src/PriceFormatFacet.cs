/*
 * Returns an observable price format for a symbol name.
 */
namespace Ellevo.Data
{
    public interface PriceFormatFacet : MarketConnection
    {
        LivePriceFormat GetFormat(string symbol);
    }
}
