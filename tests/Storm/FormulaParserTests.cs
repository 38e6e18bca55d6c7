using System;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;
using Xunit;

namespace Storm.Tests.Storm
{
    /// <summary>Reads back the add-in's formulas as the layouts write them.</summary>
    public class FormulaParserTests
    {
        [Fact]
        public void ReadsATableHeaderMarkerAsTheLayoutWritesIt()
        {
            var written = new GvTableHeaderFormula(new StringValue("CL"), new PrimitiveValue<int>(2), new ExactDate { Date = new DateTime(2026, 12, 15) },
                null, new StringValue("Crude Oil"), new ReadOnlyArray<string>(new[] { "expirationdate" }), null).Value;

            var header = FormulaParser.ParseTableHeaderFormula("=" + written, FormulaParser.ResolveSymbol);

            Assert.Equal("CL", header.Symbol);
            Assert.Equal(2, header.Ordinal);
            Assert.Equal(new DateTime(2026, 12, 15), Assert.IsType<ExactDate>(header.DateFrom).Date);
            Assert.True(header.CurveVersion.IsFinal, written);
            Assert.Equal("expirationdate", Assert.Single(header.MetadataFormulas).Field);
        }

        [Fact]
        public void ReadsAGvCallWithItsSymbolFieldDateAndIndex()
        {
            const string formula = "=Storm.ExcelMacros.GvDaily(\"CL.F27\",\"close\",\"2026-09-03\",-1)";

            Assert.True(FormulaParser.IsGvFormula(formula, out var name));
            Assert.Equal("GvDaily", name);
            var daily = FormulaParser.ParseHistory(formula, SymbolPrecision.Hundredths, FormulaParser.ResolveSymbol);
            Assert.Equal("CL.F27", daily.Symbol);
            Assert.Equal("close", daily.Field);
            Assert.Equal(new DateTime(2026, 9, 3), daily.BarDate.Date.Date);
            Assert.Equal(-1, daily.BarDate.Index);
        }

        [Fact]
        public void ReadsTheContractAndUnderlyingPriceSelectionsOfAQuoteAfterItsOptionTag()
        {
            const string formula = "=Storm.ExcelMacros.GvOptionAnalytics(\"CL.G27C60\",\"delta\",\"\",\"\",\"Hundredths\",\"<oa>\",\"Settle\",\"Bid\",\"BS\")";

            var quote = FormulaParser.ParseQuote(formula, SymbolPrecision.Hundredths, FormulaParser.ResolveSymbol, out _);

            Assert.Equal(PriceSelection.Settle, quote.OptionAnalyticsParameters.ContractPriceSelection);
            Assert.Equal(PriceSelection.Bid, quote.OptionAnalyticsParameters.UnderlierPriceSelection);
        }
    }
}
