using System.Collections.Generic;
using Ellevo.Data;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class QuoteTableLayoutTests
    {
        private class QuoteLayout : AbstractQuoteLayoutManager
        {
            public QuoteLayout(IInsertQuoteOptions options, IEnumerable<ISelectedSymbol> symbols, IEnumerable<string> fields)
                : base(options, symbols, fields, "\"Quotes\"") { }

            protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();
            protected override QuoteFieldType GetQuoteFieldType(string field) => QuoteFieldType.QuoteValue;
            protected override IEnumerable<WithValue> RemoveIfOldVersion(IEnumerable<WithValue> parameters, string field) => parameters;
            protected override GenericFormula ModifyIfTime(int i, int j, GenericFormula formula) => formula;
            protected override void FormatRow(int i, int j, Row row, Point offsetCell) { }
        }

        private static ISelectedSymbol Symbol(string name) => Fake<ISelectedSymbol>.With(
            ("Leaf", Fake<SymbolTreeLeaf>.With(("Symbol", name))),
            ("AsSymbolData", new SymbolData(name)));

        [Fact]
        public void QuoteTablePutsMarkerFieldsSymbolsAndOneFormulaPerCell()
        {
            var options = Fake<IInsertQuoteOptions>.With(("ColumnDisplay", ColumnDisplay.Bold));
            var layout = new QuoteLayout(options, new[] { Symbol("CL"), Symbol("NG") }, new[] { "Last", "Volume" });

            var cells = Sheet.Cells(layout.RangesFor(new Point(0, 0)));

            Assert.Equal(new Dictionary<string, string>
            {
                ["A1"] = "GvQuoteInfo(\"Quotes\")", ["B1"] = "\"Last\"", ["C1"] = "\"Volume\"",
                ["A2"] = "\"CL\"", ["B2"] = "GvQuote($A2, B$1, , , \"Hundredths\")", ["C2"] = "GvQuote($A2, C$1, , , \"Hundredths\")",
                ["A3"] = "\"NG\"", ["B3"] = "GvQuote($A3, B$1, , , \"Hundredths\")", ["C3"] = "GvQuote($A3, C$1, , , \"Hundredths\")",
            }, cells);
        }
    }
}
