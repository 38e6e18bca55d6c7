using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    public enum PriceFormatType
    {
        Default,
        Decimal,
        Vulgar,
        // Names callers give to the members above.
        Unspecified = Default,
        ForceDecimal = Decimal,
        ForceFractions = Vulgar,
    }
}
