using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
//---------------------------------------------------------------------
namespace Ellevo.Data
{
    /// <summary>
    /// A facet that serves as container for option analytics
    /// </summary>
    public interface OptionAnalyticsFacet : MarketConnection
    {
        /// <summary>
        /// Get Option Analytics
        /// </summary>
        OptionAnalytics GetOptionAnalytics(string symbol, OptionAnalyticsParameters parameters);
    }

    public interface OptionAnalytics : OptionAnalyticsResult, OptionContractInfo, WithSynchronizationStatus, IDisposable
    {
        OptionAnalyticsParameters Parameters { get; }
    }

    /// <summary>
    /// A facet that serves as container for option chain analytics
    /// </summary>
    public interface OptionChainAnalyticsFacet : MarketConnection
    {
        /// <summary>
        /// Get option chain analytics
        /// </summary>
        /// <param name="optionGroupKey"> root, expiration combination</param>
        /// <param name="atmCount"> centered average, by defautl 8 below, 8 above</param>
        OptionChainAnalytics GetOptionChainAnalytics(OptionGroupKey optionGroupKey, int? atmCount, OptionChainAnalyticsParameters parameters);

        /// <summary>
        /// Get option groups with the underlier symbol
        /// </summary>
        LiveList<OptionGroupInfo> GetOptionGroups(string underlier);
    }

    public interface OptionChainAnalytics : OptionChainAnalyticsResult, NotifyListChanged, IList<OptionChainAnalyticsRow>
    {
        string OptionGroupKey { get; }
        string OptionGroupName { get; }
        DateTime? ExpirationDate { get; }
    }

    public interface OptionChainAnalyticsRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Present in case of centered chains
        /// </summary>
        int AtmIndex { get; }
        double Strike { get; }
        ContractOptionAnalytics CallSide { get; }
        ContractOptionAnalytics PutSide { get; }
    }

    /// <summary>
    /// A facet that serves as container for option analytics models
    /// </summary>
    public interface OptionAnalyticsModelFacet : MarketConnection
    {
        /// <summary>
        /// Live Supported Option Analytics Model, they may change if the number of user connected and the license changes
        ///</summary>
        LiveList<string> SupportedOptionAnalyticsModels { get; }
    }

    public interface OptionContractInfo
    {
        string Symbol { get; }
        string Underlier { get; }
        double? Strike { get; }
        CallPut? CallPut { get; }
    }

    public interface OptionGroupKey
    {
        string Underlier { get; }
        DateTime? ExpirationDate { get; }
    }

    public interface OptionGroupInfo : OptionGroupKey
    {
        DateTime? DisplayDate { get; }
        string GroupName { get; }
    }

    public interface OptionAnalyticsResult: INotifyPropertyChanged
    {
        double? Delta { get; }
        double? Gamma { get; }
        double? Rho { get; }
        double? Theta { get; }
        double? Vega { get; }
        double? ImpVol { get; }
        double? TheoVal { get; }
    }

    public interface IOptionAnalyticsParameters
    {
        string OptionModel { get; set; }
        PriceSelection? ContractPriceSelection { get; set; }
        PriceSelection? UnderlierPriceSelection { get; set; }
        double? InterestRate { get; set; }
    }
}
