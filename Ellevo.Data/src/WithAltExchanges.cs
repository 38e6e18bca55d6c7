/*
 * Adds alternative exchange codes to an item that already has an exchange code.
 */
using System.Collections.Generic;

namespace Ellevo.Data
{
  public interface WithAltExchanges : WithExchangeCode
  {
    System.Collections.Generic.IEnumerable<string> AltExchanges { get; }
  }
}
