using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Generates chain of futures and options on runtime that match specified search criteria. 
    /// </summary>
    public interface DataHubChainFacet : MarketConnection
    {
        /// <summary>
        /// Generates chain of symbols by root or underlier.
        /// </summary>
        /// <param name="rootOrUnderlier">root or underlying to find chain for</param>
        /// <param name="expirationDate">expiration date</param>
        /// <param name="securityType">security type (optional)</param>
        /// <param name="exchangeCode">exchange code (optional)</param>
        LiveSymbolChainSymbols GetChain(ChainUnderlierEntity rootOrUnderlier, DateTime expirationDate, string securityType = null, string exchangeCode = null);
    }
}
