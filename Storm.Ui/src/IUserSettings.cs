namespace Storm.Ui
{
    /// <summary>
    /// The settings each insert window starts from (kept by <see cref="UserStorage"/>).
    /// </summary>
    internal interface IUserSettings : IConversionSettings
    {
        IQuoteSettings QuoteSettings { get; }

        IHistoricSettings HistorySettings { get; }

        ITableSettings TableSettings { get; }

        IForwardCurveSettings CurveSettings { get; }

        ICurveSeriesSettings CurveSeriesSettings { get; }

        ICalendarsSettings CalendarsStorage { get; }

        IOptionChainSettings OptionChainSettings { get; }

        ISymbolPropertiesSettings SymbolPropertiesSettings { get; }
    }
}
