using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// A daily bar of a futures contract: the standard bar with the contract's display and expiration dates.
    /// </summary>
    public interface IFutureDailyBar : IStandardDailyBar
    {
        Date? DisplayDate { get; set; }
        Date? ExpirationDate { get; set; }
    }
}
