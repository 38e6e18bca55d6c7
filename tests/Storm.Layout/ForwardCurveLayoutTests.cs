using System;
using System.Collections.Generic;
using Ellevo.Data;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class ForwardCurveLayoutTests
    {
        private class CurveLayout : AbstractForwardCurveLayoutManager
        {
            public CurveLayout(IEnumerable<ISelectedForwardCurveSymbol> symbols, IEnumerable<ForwardCurveDate> dates, bool displayDates)
                : base(new SimpleQuoteOptions(), symbols, dates, "", displayDates, false) { }

            protected override void FormatDates(Point cell, Point current, Column expDates) { }
            protected override void FinalizeChart() { }
            protected override void SetChartData(Column dates, Point origin, ISelectedForwardCurveSymbol symbol, Column mainColumn, bool hasDates) { }
            protected override void InitChart(ref Point cell, ref Point current) { }
            protected override IInsertQuoteOptions CreateInsertQuoteOptions() => new SimpleQuoteOptions();
            protected override string GetFieldFormat(ISelectedForwardCurveSymbol symbol) => "0.00";
        }

        [Fact]
        public void ForwardCurvePutsHeadersDatesAndOneFormulaPerContract()
        {
            var symbol = Fake<ISelectedForwardCurveSymbol>.With(
                ("Leaf", Fake<SymbolTreeLeaf>.With(("Symbol", "CL"), ("Description", "Crude"))),
                ("AsSymbolData", new SymbolData("CL")),
                ("SelectedField", "Settle"),
                ("SelectedValueType", (ForwardCurveValueType?)ForwardCurveValueType.Price),
                ("CurveDate", Fake<ICurveDate>.With(("DateValue", StringValue.From("0d")))));
            var dates = new[] { new ForwardCurveDate { Date = new DateTime(2027, 1, 1) }, new ForwardCurveDate { Date = new DateTime(2027, 2, 1) } };

            var cells = Sheet.Cells(new CurveLayout(new[] { symbol }, dates, false).RangesFor(new Point(0, 0)));

            // The marker carries the saved options, a stamp and the header range.
            Assert.StartsWith("GvForwardCurveInfo(\"NumberOfResultLeafs=0;\"&\"NumberOfRows=2;\"&", cells["A1"]);
            Assert.EndsWith(", B1:B1)", cells["A1"]);
            const string curveDate = "GvCurveDate(\"CL\", 0, \"0d\", , , \"Hundredths\", 0, False, \"Settle\")";
            Assert.Equal("CONCATENATE(\"\", GvCurveHeader(\"CL\", \"0d\", \"Crude\"), CHAR(10), IF(" + curveDate + " <> \"\", " + curveDate + ", \"\"))", cells["B1"]);
            Assert.Equal(("\"Date\"", "\"Settle\"", "\"M0\"", "\"M1\""), (cells["A2"], cells["B2"], cells["A3"], cells["A4"]));
            const string february = "GvForwardCurve(\"CL\", $B$2, \"0\", \"0d\", DATE(2027, 2, 1), , , \"Hundredths\", \"\", 0, False)";
            Assert.Equal("IF(" + february + " <> \"\", " + february + ", #N/A)", cells["B4"]);
            Assert.Equal(8, cells.Count);
        }

        [Fact]
        public void CurveDateOfWeeksBackIsSentAsThatDay()
        {
            var curveDate = CurveDateParser.ParseCurveDate("\"-2w\"", "-2w");

            var sent = CurveDateUtils.ToServerParam("CL", curveDate, TimeZoneDisplay.UTC);

            Assert.Equal("-2w", curveDate.DateString);
            Assert.True(DateTime.TryParseExact(sent, "yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day), sent);
            // Two weeks back, moved to the Friday before when that falls on a weekend.
            Assert.InRange((DateTime.UtcNow.Date - day).TotalDays, 14, 16);
        }
    }
}
