/*
 * Forwards every shared-settings read and write to an optional real IBindableQuoteSharedSettings,
 * so a grid can bind to one object whether or not real settings stand behind it. With no real
 * settings, getters return the defaults declared on BindableQuoteSharedSettings and setters are
 * dropped. Batch calls then do nothing, and EndUpdate reports false. TryCreateAnalyticsParameters
 * turns any settings source into an OptionAnalyticsParameters request for one underlier.
 */
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class BindableQuoteSharedSettingsProxy :
        NotifyPropertyChangedProxy<IBindableQuoteSharedSettings>, IBindableQuoteSharedSettings
    {
        /// <summary>
        /// Starts with no real settings, so every getter returns its default.
        /// </summary>
        public BindableQuoteSharedSettingsProxy() { }
        public BindableQuoteSharedSettingsProxy(IBindableQuoteSharedSettings real)
        : base(real)
        {
        }

        public HeatMapMode HeatMapMode
        {
            // The fallbacks match the BindableQuoteSharedSettings defaults: None, None, Local,
            // Unspecified and a null price format.
            get { return Real?.HeatMapMode ?? HeatMapMode.None; }
            set { if (Real != null) Real.HeatMapMode = value; }
        }
        public CellChangeColoringMode CellChangeColoringMode
        {
            get { return Real?.CellChangeColoringMode ?? CellChangeColoringMode.None; }
            set { if (Real != null) Real.CellChangeColoringMode = value; }
        }
        public TimeDisplay TimeDisplay
        {
            get { return Real?.TimeDisplay ?? TimeDisplay.Local; }
            set { if (Real != null) Real.TimeDisplay = value; }
        }
        public PriceFormatType PriceFormatType
        {
            get { return Real?.PriceFormatType ?? PriceFormatType.Unspecified; }
            set { if (Real != null) Real.PriceFormatType = value; }
        }
        public string? PriceFormatOverride
        {
            get { return Real?.PriceFormatOverride ?? null; }
            set { if (Real != null) Real.PriceFormatOverride = value; }
        }
        public string? DateFormatOverride
        {
            get { return Real?.DateFormatOverride; }
            set { if (Real != null) Real.DateFormatOverride = value; }
        }
        public string? FormulaPriceFormatOverride
        {
            get { return Real?.FormulaPriceFormatOverride ?? BindableQuoteSharedSettings.DefaultFormulaPriceFormatOverride; }
            set { if (Real != null) Real.FormulaPriceFormatOverride = value; }
        }
        public string? GetEffectivePriceFormatOverride(SymbolEntity? inputSymbol)
        {
            // If the real settings yield null, or there are none, the static rule runs with no
            // price override and the default formula format. A formula row then still gets
            // "0.0000", while a plain symbol row gets null.
            return Real?.GetEffectivePriceFormatOverride(inputSymbol) ?? BindableQuoteSharedSettings.GetEffectivePriceFormatOverride(inputSymbol, null, BindableQuoteSharedSettings.DefaultFormulaPriceFormatOverride);
        }
        public bool ShowSymbolDescription
        {
            get { return Real?.ShowSymbolDescription ?? BindableQuoteSharedSettings.DefaultShowSymbolDescription; }
            set { if (Real != null) Real.ShowSymbolDescription = value; }
        }

        public bool AnalyticsEnabled
        {
            get { return Real?.AnalyticsEnabled ?? BindableQuoteSharedSettings.DefaultAnalyticsEnabled; }
            set { if (Real != null) Real.AnalyticsEnabled = value; }
        }

        public string? OptionModel
        {
            get { return Real?.OptionModel ?? BindableQuoteSharedSettings.DefaultOptionModel; }
            // The value goes to the real instance, which validates it and throws for a model
            // specifier it does not accept.
            set { if (Real != null) Real.OptionModel = value; }
        }
        public PriceSelection? ContractPriceSelection
        {
            get { return Real?.ContractPriceSelection ?? BindableQuoteSharedSettings.DefaultContractPriceSelection; }
            set { if (Real != null) Real.ContractPriceSelection = value; }
        }
        public PriceSelection? UnderlierPriceSelection
        {
            get { return Real?.UnderlierPriceSelection ?? BindableQuoteSharedSettings.DefaultUnderlierPriceSelection; }
            set { if (Real != null) Real.UnderlierPriceSelection = value; }
        }
        public double? InterestRate
        {
            get { return Real?.InterestRate ?? BindableQuoteSharedSettings.DefaultInterestRate; }
            set { if (Real != null) Real.InterestRate = value; }
        }

        void ISuppressableAnalyticsSettings.BeginUpdate()
        {
            // Forwards the batch bracket, so Assign on a proxy batches on the real settings.
            Real?.BeginUpdate();
        }
        bool ISuppressableAnalyticsSettings.EndUpdate()
        {
            // Returns false without real settings, and Assign passes that on as its result.
            return Real?.EndUpdate() ?? false;
        }
    }

    internal static class BindableQuoteSharedSettingsHelpers
    {
        /// <summary>
        /// Returns null when the underlier is null or analytics are disabled. Otherwise it packs
        /// the underlier with the current model, underlier price selection, contract price
        /// selection and interest rate.
        /// </summary>
        public static OptionAnalyticsParameters? TryCreateAnalyticsParameters(this IBindableQuoteSharedSettings settings, string underlier)
        {
            return underlier is object && settings.AnalyticsEnabled
            ? new OptionAnalyticsParameters(underlier, settings.OptionModel, settings.UnderlierPriceSelection, settings.ContractPriceSelection, settings.InterestRate)
            : null;
        }
    }
}
