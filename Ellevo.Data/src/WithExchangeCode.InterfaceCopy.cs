/*
 * Exposes the exchange code string of an item.
 */
using QuadeRex;

namespace Ellevo.Data
{
  public interface WithExchangeCode
  {
    string ExchangeCode { get; }
  }
}
