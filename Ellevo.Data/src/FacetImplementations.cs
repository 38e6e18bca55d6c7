using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// <para>The facet implements the functionality to ask for daily close (settlement) price for a specific date in the past.</para>
    /// <para>Technology:<br/></br>
    /// berserk: uses cache<br/></br>
    /// veldelia, micro_gfx, linux_gfx, speedy_proxybuddy: uses server cycles<br/></br>
    /// ipc: server interaction<br/></br>
    /// fitnesse/ drone: dying<br/></br>
    /// berserk_delayed_quote, veldelia, micro_gfx, linux_gfx: Required facet<br/></br> </para>
    /// </summary>
    public interface HistoricQuoteFacet : MarketConnection
    {
        /// <summary>
        /// Get daily close price (settlement) price for the specific date
        /// </summary>
        /// <param name="symbol">Symbol eg. CLA Comdty</param>
        /// <param name="date">Date, null for newest, may be in the future for forecasts</param>
        /// <returns>Quote object that implements FieldValueReader interface, that
        /// can then be queried with GetNullableField, for example Settle</returns>
        Quote GetHistoricQuote(string symbol, Date? date);
    }

    /// <summary>
    /// A facet that serves as container for previews
    /// </summary>
    public interface HistoryPreviewFacet : MarketConnection
    {
        /// <summary>
        /// Gets the preview for given symbol
        /// </summary>
        /// <param name="symbolName">The symbol name</param>
        /// <returns>The history preview result</returns>
        HistoryPreviewResult GetPreviewForSymbol(string symbolName);
    }

    /// <summary>
    /// The facet implements the functionality to ask for settlement holidays for a specific date in the past
    /// </summary>
    public interface HolidaysFacet : MarketConnection
    {
        ///<summary> Get settlement holidays for the symbol</summary>
        /// <param name="symbol">Symbol eg. CLA Comdty</param>
        /// <returns>Observable of sorted lists of DateTimes of settlement holidays.</returns>
        LiveList<System.DateTime> GetHolidays(string symbol);
    }

    /// <summary>
    /// A facet that provides the logged in identity
    /// </summary>
    public interface IdentityProviderFacet : MarketConnection
    {
        /// <summary>
        /// The claims configured in the login for the logged in identity
        /// </summary>
        /// <returns>A set of claims</returns>
        IEnumerable<System.Security.Claims.Claim> IdentityClaims { get; }

        /// <summary>
        /// The name of the identity that the logged in identity is impersonated to
        /// </summary>
        string ImpersonatedAs { get; }
    }

    /// <summary>
    /// The facet implements the functionality to retrieve all the supported LiveExchangeRateSource.
    /// </summary>
    public interface LiveExchangeRateSourceListFacet : MarketConnection
    {
        /// <summary>
        /// Return observable of a list of supported and authorized live currency exchange rate sources.
        /// </summary>
        LiveList<ExchangeRateSource> SupportedExchangeRateSources { get; }
    }

    /// <summary>
    /// Retrieve all security Roots allowed for a server connection.
    /// </summary>
    public interface RootSymbolsFacet : MarketConnection
    {
        /// <summary>
        /// Discovery Browse Tree, with security access checks
        /// </summary>
        SymbolTreeBranch CurveTreeRoot { get; }

        /// <summary>
        /// Discovery Browse Tree of the Local curves, with security access checks
        /// </summary>
        SymbolTreeBranch LocalCurvesTreeRoot { get; }

        /// <summary>
        /// Discovery Browse Tree of the Curve Series, with security access checks
        /// </summary>
        SymbolTreeBranch CurveSeriesTreeRoot { get; }

        /// <summary>
        /// Get all roots for all exchanges
        /// </summary>
        LiveRootSymbols GetRootSymbols();

        /// <summary>
        /// Search for roots starting with search sting. 
        /// The search itself is exact search, where case is ignored so that
        /// search string WTI matches all forms such as WTI, wti, Wti, wTi etc.
        /// but must be specified in its entirety. There is no support for wild cards
        /// or incremental search (so search for WT will not return WTI, nor search
        /// for CLAA.)
        /// </summary>
        /// <param name="searchString">search pattern</param>
        /// <param name="rootSymbolType">search only for forward curves or only options or combined object</param>
        /// <param name="proprietary">search only proprietary items or public IPC items</param>
        /// <param name="criteria">root symbols could be retrieved in two different ways:
        /// returns roots and MD items that match filter clause
        /// or return all roots that additionaly have a match with any MD</param>
        /// <returns>root result that signal if results need to be fetched</returns>
        RootSymbolSearchResult RootSymbolSearch(string searchString, RootSymbolType? rootSymbolType, bool? proprietary = null, int criteria = 0, string selectedFolderIds = null);
    }
}
