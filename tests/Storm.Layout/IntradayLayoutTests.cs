using System;
using System.Collections.Generic;
using Ellevo.Data;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class IntradayLayoutTests
    {
        private class IntradayLayout : IntradayLayoutManagerBase
        {
            public IntradayLayout(IHistoryOptions options) : base(options) { }

            protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();
            protected override void FormatDates(Column dates, Point position, Point dataCell) { }
            protected override string GetFormatFromPrecision(SymbolPrecision precision) => "0.00";
            protected override string GetFormatForIntraday(string selectedField, string symbol, SymbolPrecision selectedSymbolPrecision) => "0.00";
            protected override int GetIntradayNumberOfPeriods() => 3;
        }

        [Fact]
        public void IntradayLayoutRejectsADailyRequest()
        {
            var options = Fake<IHistoryOptions>.With(
                ("Preferences", Fake<IPreferences>.With()),
                ("DateOptions", Fake<IDateOptions>.With(("SelectedPeriod", AggregationType.Daily))),
                ("Symbols", new List<SymbolData>()),
                ("MovingAverageIntervals", new List<int>()));

            var error = Assert.Throws<ArgumentException>(() => new IntradayLayout(options));

            Assert.Equal("historyOptions", error.ParamName);
            Assert.StartsWith("Invalid aggregation specified in DateOptions: expected Intraday, received Daily", error.Message);
        }
    }
}
