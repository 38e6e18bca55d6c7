/*
 * Connection able to produce a disposable MarketConnection wrapper, given a hibernation permission
 * flag.
 */
namespace Ellevo.Data
{
  public interface WrappableMarketConnection : MarketConnection
  {
    MarketConnection GetDisposableWrapper(bool isHibernationAllowed);
  }
}
