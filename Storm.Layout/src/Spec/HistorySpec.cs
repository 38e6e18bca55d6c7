/*
 * Describes a history table and turns it into the IHistoryOptions the data layer consumes. The
 * constructor stores the settings and symbols and defaults missing table settings and version.
 * MakeOptions derives counts, symbol data and distinct field names from the symbols. It then has
 * PropertyStore save the finished options and stores the result as their Description. Saveable on
 * the private Options class marks which members PropertyStore keeps shallow, keeps deep, or skips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Layout.Spec
{
    public class HistorySpec : TableSpecBase
    {
        public HistorySpec(HistoryTableSettings tableSettings, DateRangeSettings dateSettings, IReadOnlyList<HistorySymbol> symbols, Version version = null)
        {
            TableSettings = tableSettings ?? new HistoryTableSettings();
            // Date settings get no default, so MakeOptions throws NullReferenceException when they
            // are null.
            DateSettings = dateSettings;
            Symbols = symbols;
            Version = version ?? new Version(4, 16, 0, 0);
        }

        /// <summary>
        /// TableSpecConverter lowercases the JSON value and dispatches on it, so this must equal
        /// "history" ignoring case.
        /// </summary>
        public override string TableType => "History";

        public HistoryTableSettings TableSettings { get; }

        public DateRangeSettings DateSettings { get; }

        public IReadOnlyList<HistorySymbol> Symbols { get; }

        public Version Version { get; }

        public IHistoryOptions MakeOptions()
        {
            var dateOptions = DateSettings.ToDateOptions();

            // NumberOfFields counts fields per symbol including repeats, while Fields holds
            // distinct names. For example, two symbols each with Open and Close give 4 and [Open,
            // Close].
            var options = new Options
            {
                NumberOfResultLeafs = Symbols.Count,
                NumberOfFields = Symbols.Sum(s => s.Fields.Count()),
                NumberOfPeriods = DateSettings.PeriodsBack,
                MarkerName = "GvTableInfo",
                Preferences = TableSettings,
                Symbols = Symbols.Select(s => s.ToSymbolData()).ToArray(),
                Fields = Symbols.SelectMany(s => s.Fields).Select(f => f.Name).Distinct().ToArray(),
                DateOptions = dateOptions,
                Metadata = Symbols.ToArray(),
                TimeSeries = null,
                Version = Version
            };

            // Saved only after every other member is set, since the description is produced from
            // the options object itself. For this reason Description is settable rather than
            // init-only.
            options.Description = PropertyStore.Save(options);

            return options;
        }

        private sealed class Options : IHistoryOptions
        {
            [Saveable(SaveType.Shallow)]
            public int? NumberOfResultLeafs { get; init; }

            [Saveable(SaveType.Shallow)]
            public int? NumberOfFields { get; init; }

            [Saveable(SaveType.Shallow)]
            public int? NumberOfPeriods { get; init; }

            [Saveable(SaveType.Deep)]
            public IPreferences Preferences { get; init; }

            [Saveable(SaveType.Deep)]
            public IDateOptions DateOptions { get; init; }

            [Saveable(SaveType.Skip)]
            public IList<SymbolData> Symbols { get; init; }

            [Saveable(SaveType.Skip)]
            public IList<MarketSymbol> Metadata { get; init; }

            [Saveable(SaveType.Shallow)]
            public string Description { get; set; }

            [Saveable(SaveType.Shallow)]
            public string MarkerName { get; init; }

            [Saveable(SaveType.Shallow)]
            public Version Version { get; init; }

            [Saveable(SaveType.Skip)]
            public IList<TimeSeries> TimeSeries { get; init; } = EmptyReadOnlyArray<TimeSeries>.Instance;

            [Saveable(SaveType.Skip)]
            public IList<string> Fields { get; init; } = EmptyReadOnlyArray<string>.Instance;

            [Saveable(SaveType.Deep)]
            public IList<int> MovingAverageIntervals { get; init; } = EmptyReadOnlyArray<int>.Instance;

            public bool FirstTime = true;
            [Saveable(SaveType.Shallow)]
            public int WorkbookVersion = 5;
        }
    }
}
