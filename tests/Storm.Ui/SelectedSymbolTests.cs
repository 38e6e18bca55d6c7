using Ellevo.Data;
using Storm.Tests.StormLayout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class SelectedSymbolTests
    {
        [Fact]
        public void SymbolReadBackFromATableKeepsItsConversionsAndLag()
        {
            var leaf = Fake<SymbolResolutionResult>.With(("Symbol", "CL"), ("Status", SynchronizationStatus.Stable));
            var stored = new SymbolData(new SymbolDataBuilder
            {
                Symbol = "CL",
                Conversions = new Conversions(new ConversionsBuilder { Currency = "EUR", CurrencySource = "ECB", Unit = "BBL", UnitConversionFactor = 2, Precision = SymbolPrecision.Tenths }),
                LeadLag = new LeadLagOptions(LeadLagType.Weeks, 2),
            });

            var symbol = new SelectedSymbolCommon(leaf, null, stored);
            var data = symbol.AsSymbolData(QueryContexts.Quote);

            Assert.Equal(("CL", "EUR", "ECB", "BBL", 2d, SymbolPrecision.Tenths), (data.Symbol, data.Conversions.Currency, data.Conversions.CurrencySource, data.Conversions.Unit, data.Conversions.UnitConversionFactor.Value, data.Conversions.Precision));
            Assert.Equal((LeadLagType.Weeks, 2), (data.LeadLag.Type, data.LeadLag.Periods));
            Assert.Equal("EUR (ECB), BBL x2, Lag 2w", symbol.Summary);
        }
    }
}
