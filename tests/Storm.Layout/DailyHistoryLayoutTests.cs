using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class DailyHistoryLayoutTests
    {
        private static readonly List<DateTime> Dates = new List<DateTime> { new DateTime(2027, 1, 4), new DateTime(2027, 1, 5), new DateTime(2027, 1, 6) };

        private class HistoryLayout : AbstractStaticTimeSeriesLayoutManager
        {
            public HistoryLayout(IHistoryOptions options) : base(options) { }

            protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();
            protected override List<DateTime> GetDates() => Dates;
            protected override void FormatDates(Point cell, Column datesRange) { }

            protected override AbstractDataLayoutManager GetDataLayoutManager(List<DateTime> dates, Column datesRange, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, OneDimensionalRange fieldsRange) =>
                new DataLayout(HistoryOptions, datesRange, dates, symbol, metadata, timeSeries, fieldsRange);
        }

        private class DataLayout : AbstractDataLayoutManager
        {
            public DataLayout(IHistoryOptions options, Column datesRange, IList<DateTime> dates, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, OneDimensionalRange fieldsRange)
                : base(options, datesRange, dates, symbol, metadata, timeSeries, fieldsRange, FormulaFilling.LastCell, null) { }

            protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();
            protected override void FormatData(Column dataRange, int dataRangeIndex) { }
        }

        /// <summary>A daily series of open and close prices, open = close - 1.</summary>
        private static TimeSeries Series(params double[] closes) => Fake<TimeSeries>.With(
            ("AvailableFields", new Field[] { Fields.Open, Fields.Close }),
            ("From", (Func<DateTime, Iterator<FieldReader>>)(date => Fake<Iterator<FieldReader>>.With(
                ("Current", Fake<FieldReader>.With(
                    ("Time", date),
                    ("Get", (Func<Field<double?>, double?>)(field => closes[Dates.IndexOf(date)] - (field == Fields.Open ? 1 : 0)))))))));

        /// <summary>A daily history of CL's open and close with one moving average of the close.</summary>
        private static IHistoryOptions Options(int movingAverage) => Fake<IHistoryOptions>.With(
            ("Preferences", Fake<IPreferences>.With(("ShowDates", true), ("ColumnDisplay", ColumnDisplay.Bold), ("ShowSymbolNameInHeader", true))),
            ("DateOptions", Fake<IDateOptions>.With(("SelectedPeriod", AggregationType.Daily))),
            ("Symbols", new List<SymbolData> { new SymbolData(new SymbolDataBuilder { Symbol = "CL", SelectedFields = new List<string> { "Open", "Close" } }) }),
            ("Metadata", new List<MarketSymbol> { Fake<MarketSymbol>.With(("Symbol", "CL")) }),
            ("TimeSeries", new List<TimeSeries> { Series(70, 71.5, 73) }),
            ("MovingAverageIntervals", new List<int> { movingAverage }),
            ("MarkerName", "GvTableInfo"),
            ("Description", "\"History\""));

        [Fact]
        public void DailyHistoryPutsMarkerHeadersDatesValuesFormulasAndTheMovingAverageOfTheClose()
        {
            var cells = Sheet.Cells(new HistoryLayout(Options(2)).RangesFor(new Point(0, 0)));

            Assert.StartsWith("GvTableInfo(\"History\", ", cells["A1"]);
            Assert.Equal(new[] { "\"CL\"", "\"CL\"", "\"CL\"" }, new[] { cells["B1"], cells["C1"], cells["D1"] });
            Assert.Equal(new[] { "\"Date\"", "\"Open\"", "\"Close\"", "\"MA 2\"" }, new[] { cells["A2"], cells["B2"], cells["C2"], cells["D2"] });
            Assert.Equal(new[] { "DATE(2027, 1, 4)", "DATE(2027, 1, 5)", "DATE(2027, 1, 6)" }, new[] { cells["A3"], cells["A4"], cells["A5"] });
            Assert.Equal(new[] { "69", "70.5", "70", "71.5" }, new[] { cells["B3"], cells["B4"], cells["C3"], cells["C4"] });
            // The last row asks the server again for each field named in its header cell, the value as a fallback.
            const string close = "GvDaily(\"CL\", C$2, A5, , , , , , , , , , , \"Hundredths\", , FALSE, )";
            Assert.Equal("IF(ISERROR(" + close + "), 73, " + close + ")", cells["C5"]);
            Assert.Equal(new[] { "\"\"", "AVERAGE(C$3:C$4)", "AVERAGE(C$4:C$5)" }, new[] { cells["D3"], cells["D4"], cells["D5"] });
        }

        [Fact]
        public void MovingAverageLongerThanTheSeriesLeavesItsColumnBlank()
        {
            var cells = Sheet.Cells(new HistoryLayout(Options(5)).RangesFor(new Point(0, 0)));

            Assert.Equal("\"MA 5\"", cells["D2"]);
            Assert.Equal(new[] { "\"\"", "\"\"", "\"\"" }, new[] { cells["D3"], cells["D4"], cells["D5"] });
            Assert.False(cells.ContainsKey("D6"));
        }

        [Fact]
        public void LastPeriodsLeaveOutHolidaysAndStillGiveTheirNumberOfDates()
        {
            var options = Fake<IDateOptions>.With(("SelectedPeriod", AggregationType.Daily), ("DailyLastMode", DailyLastMode.CalendarDays),
                ("EndDate", new DateTime(2027, 1, 6)), ("NumOfPeriods", 3), ("Holidays", new SortedSet<DateTime> { new DateTime(2027, 1, 5) }));

            Assert.Equal(new[] { new DateTime(2027, 1, 3), new DateTime(2027, 1, 4), new DateTime(2027, 1, 6) }, HistoryDateMaker.For(options).GetDates());
        }
    }
}
