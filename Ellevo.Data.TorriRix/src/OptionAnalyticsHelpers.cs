/*
 * Converts a nullable price selection of this namespace to the connectivity library's enum by
 * casting its underlying value, keeping null as null.
 */
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
  internal static class OptionAnalyticsHelpers
  {
    public static Connectivity.IpcClient.PriceSelection? Translate(PriceSelection? priceSelection)
    {
      if (priceSelection.HasValue)
      {
        return (Connectivity.IpcClient.PriceSelection)priceSelection.Value;
      }
      return null;
    }
  }
}
