/*
 * Says whether a price threshold is an absolute amount or relative.
 */
namespace Ellevo.Data
{
    public enum PriceThresholdType
    {
        Absolute,
        Relative,
    }
}
