using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// What a history table or chart is made of: its preferences, dates, symbols and the data fetched for them.
    /// </summary>
    public sealed class HistoryOptions : IHistoryOptions
    {
        private IList<string> _fields;

        public IPreferences Preferences { get; set; }

        public IDateOptions DateOptions { get; set; }

        public IList<SymbolData> Symbols { get; set; }

        public IList<MarketSymbol> Metadata { get; set; }

        public IList<TimeSeries> TimeSeries { get; set; }

        /// <summary>
        /// The table's fields: those set, else the first symbol's (every symbol of a table has the same fields).
        /// </summary>
        public IList<string> Fields
        {
            get => _fields ?? (Symbols != null && Symbols.Count > 0 ? Symbols[0].SelectedFields : null) ?? (IList<string>)EmptyArray<string>.Instance;
            set => _fields = value;
        }

        public IList<int> MovingAverageIntervals { get; set; }

        public string Description { get; set; }

        public string MarkerName { get; set; }

        public static HistoryOptions FromTableInfo(TableInfo info) => From(info, "GvTableInfo");

        public static HistoryOptions FromChartInfo(TableInfo info) => From(info, "GvChartInfo");

        private static HistoryOptions From(TableInfo info, string markerName)
        {
            return new HistoryOptions
            {
                Preferences = info.Options,
                DateOptions = info.DateOptions,
                Symbols = new List<SymbolData>(),
                Fields = info.ResultFields,
                MovingAverageIntervals = info.MovingAverageIntervals ?? EmptyArray<int>.Instance,
                MarkerName = markerName
            };
        }
    }
}
