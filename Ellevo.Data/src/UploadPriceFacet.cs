/*
 * Connection facet for uploading prices: a support flag plus two overloads, one taking a full bar
 * with volume and open interest, the other just a close.
 */
using System;

namespace Ellevo.Data
{
  public interface UploadPriceFacet : MarketConnection
  {
    bool UploadPriceSupported { get; }
    Ellevo.Data.UploadPriceResult UploadPrice(string symbol, DateTime date, double open, double high, double low, double close, long volume, long openInterest);
    Ellevo.Data.UploadPriceResult UploadPrice(string symbol, DateTime date, double close);
  }
}
