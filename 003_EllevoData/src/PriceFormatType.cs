using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    public enum PriceFormatType
    {
        Default,
        Decimal,
        Vulgar,
    }
}
