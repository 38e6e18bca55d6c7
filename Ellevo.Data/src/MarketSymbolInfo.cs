using System;
using QuadeRex;
using Ellevo.Data.Curve;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data
{
    public interface MarketSymbol
    {
        string Symbol { get; }
        string Description { get; }
    }

    /// <summary>
    /// This essetially more or less maps to the spread sheet
    /// function argument symbol info.
    /// When info request for a symbol is sent to the 
    /// the server ("_xlif.getSymbolInfo('ESA Index') the answer
    /// is a bunch of key/value issue like:
    /// Recount Thu, 14 May 2009
    /// Symbol ESA Index
    /// Name E-Mini S&P 500
    /// ExchCode CME-GLOBEX
    /// FidSet Futures
    /// IsInternal False
    /// OptionRoot ES
    /// PrimaryDataProvider Bear
    /// SaaID22511-B-Ts-ESA
    /// SaaSymbol ESA
    /// SaaDescription E-Mini S&P 500 (EST)
    ///
    /// AltExch CME-GLOBEX EFP MEMBER
    /// AltExch CME-GLOBEX FSB MEMBER
    /// AltExch CME-GLOBEX NONMEMBER
    /// AltExch CME-GLOBEX NONMEMBER-FSB
    ///
    /// Flag Trading=Electronic
    /// Flag PrimaryDataProvider=Bear
    ///
    /// Flag ExpectedStatus=Active
    /// Flag inhouse=true
    /// Flag StreamerOpen=true
    ///
    /// Flag FirstTradeDate=2008-09-09
    ///
    /// Flag FirstNoticeDate=
    /// Flag TimeZone=America/New_York
    /// Flag Month=12/19 Month
    /// Flag Exchange=CME
    /// Flag FSBAvl=true
    /// Flag NugenticDelay=boo moved
    /// Flag CDMSKey=
    /// Flag LotUnit=contracts
    /// Flag ExchangeCurrency=USD
    /// Flag countryOfIssue=US
    /// Flag ConversionFactor=1.0000000000
    /// Flag DisplayCurrency=USD
    /// Flag PriceCode=T
    ///
    /// Flag HasIntra=true
    /// Flag HasImplVol=false
    /// Flag HasDominance=true
    /// Flag HasD30=true
    /// Flag HasW30=true
    /// Flag IsSeasonal=false
    /// Flag Frequency=Intra,Daily,Weekly
    ///
    /// Flag FirstIntraDataBar=200811021425
    ///
    /// Flag FirstIntraIndicatorDataBar=200811021425
    /// Flag FirstDataBarDailyClose=200811031630
    /// Flag FirstDataBarDaily=2008-11-03
    /// Flag FirstDataBarWeekly=2008-11-02
    ///
    /// Flag FirstIndicatorDataBarDailyClose=20081007
    /// Flag FirstIndicatorDataBarDaily=20081007
    /// Flag FirstIndicatorDataBarWeekly=20081005
    ///
    /// Flag LastIntraDataBar=200907011559
    /// Flag LastDataBarDailyClose=200906301600
    /// Flag LastDataBarDaily=2009-06-30
    ///
    /// Flag LastDataBarWeekly=2009-06-19
    /// Flag LastIntraIndicatorDataBar=200907010820
    /// Flag LastIndicatorDataBarDailyClose=20090630
    /// Flag LastIndicatorDataBarDaily=20090630
    /// Flag LastIndicatorDataBarWeekly=20090623
    ///
    /// Flag MarketText=
    /// Flag MasterSymbol=ES Comdty
    ///
    ///
    /// It is up to data access layer to parse this,
    /// Other than wrapping the incoming key/value lines
    /// in object that implements the MarketSymbolInfo
    /// interface, nothing else is done in this domain.
    /// </summary>
    public interface MarketSymbolInfo : MarketSymbol, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, WithNodeAttributes, ForCurveBuilder
    {
        DateTime? ExpirationDate { get; }

        DateTime? DisplayDate { get; }

        string OptionRoot { get; }

        string Underlier { get; }

        string SecurityType { get; }

        double? StrikePrice { get; }

        string ExchangeCurrency { get; }

        string LotUnit { get; }

        double? ConversionFactor { get; }

        TimeZoneInfo TimeZone { get; }

        /// <summary>
        /// Get the Curve Period of the symbol.  Currently this is available
        /// only for curve nodes
        /// </summary>
        CurveNodePeriod CurvePeriod { get; }

        /// <summary>
        /// Gets the DataProvider string from the raw metadata
        /// </summary>
        string DataProvider { get; }

        /// <summary>
        /// Gets the native frequency from the raw metadata
        /// </summary>
        string NativeFrequency { get; }
    }
}
