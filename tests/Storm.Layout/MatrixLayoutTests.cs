using System;
using System.Collections.Generic;
using Ellevo.Data;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.StormLayout
{
    public class MatrixLayoutTests
    {
        private static MoneynessContract Contract(string name, int month) => new MoneynessContract
        {
            Contract = new ForwardCurveDate { ContractName = name, Date = new DateTime(2027, month, 1) },
            OptionGroup = Fake<OptionGroupInfo>.With(("ExpirationDate", (DateTime?)new DateTime(2026, month, 15))),
        };

        [Fact]
        public void MoneynessMatrixPutsDatesDownAndOneFormulaPerContractAndField()
        {
            var symbol = Fake<ISelectedMatrixSymbol>.With(("Leaf", Fake<SymbolTreeLeaf>.With(("Description", "Crude"))));
            var options = new SimpleQuoteOptions { QuotesDirection = QuotesDirection.Historic, ColumnDisplay = ColumnDisplay.Bold };
            var layout = new MoneynessLayoutManager(symbol, new[] { "90", "110" }, new[] { Contract("CLF7", 1), Contract("CLG7", 2) }, options, "\"Matrix\"");

            var cells = Sheet.Cells(layout.RangesFor(new Point(0, 0)));

            Assert.Equal(new Dictionary<string, string>
            {
                ["A1"] = "GvMoneynessInfo(\"Matrix\")", ["D1"] = "\"Crude Moneyness\"", // merged over B1:D1
                ["A2"] = "\"Contract Date\"", ["B2"] = "\"Expiration Date\"", ["C2"] = "\"90%\"", ["D2"] = "\"110%\"",
                ["A3"] = "DATE(2027, 1, 1)", ["B3"] = "DATE(2026, 1, 15)",
                ["C3"] = "GvMoneyness(\"CLF7\", C$2, \"20260115\")", ["D3"] = "GvMoneyness(\"CLF7\", D$2, \"20260115\")",
                ["A4"] = "DATE(2027, 2, 1)", ["B4"] = "DATE(2026, 2, 15)",
                ["C4"] = "GvMoneyness(\"CLG7\", C$2, \"20260215\")", ["D4"] = "GvMoneyness(\"CLG7\", D$2, \"20260215\")",
            }, cells);
        }
    }
}
