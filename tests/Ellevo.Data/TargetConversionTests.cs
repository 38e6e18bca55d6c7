using Ellevo.Data;
using Xunit;

namespace Storm.Tests.EllevoData
{
    public class TargetConversionTests
    {
        [Fact]
        public void TargetCurrencyParsesCodeAndExchangeRateSource()
        {
            Assert.True(TargetCurrency.TryParse(" @eur:ECB", out var currency));

            Assert.Equal("EUR", currency.Value);
            Assert.Equal("ECB", currency.Source);
            Assert.Equal("EUR:ECB", currency.Serialize());
            Assert.Equal(currency, new TargetCurrency("EUR", "ECB"));
        }

        [Fact]
        public void TargetCurrencyWithoutSourceUsesTheDefaultOne()
        {
            Assert.True(TargetCurrency.TryParse("@GBP", out var currency));

            Assert.True(currency.IsDefaultSource);
            Assert.Equal("GBP:" + ExchangeRateSource.DefaultCode, currency.ToString());
        }

        [Theory]
        [InlineData("@EU")]
        [InlineData("@EURO")]
        [InlineData("@EUR:EC")]
        [InlineData(null)]
        public void TargetCurrencyRejectsMalformedText(string text)
        {
            Assert.False(TargetCurrency.TryParse(text, out var currency));
            Assert.Null(currency);
        }

        [Fact]
        public void TargetUnitParsesCodeAndConversionFactor()
        {
            Assert.True(TargetUnit.TryParse("@bbl:0.5", out var unit));

            Assert.Equal("BBL", unit.Value);
            Assert.Equal(0.5, unit.ConversionFactor);
            Assert.Equal("BBL:0.5", unit.Serialize());
            Assert.True(TargetUnit.TryParse("MT", out var plain));
            Assert.Null(plain.ConversionFactor);
        }

        [Theory]
        [InlineData("@")]
        [InlineData("@:2")]
        [InlineData("@BBL:two")]
        public void TargetUnitRejectsMalformedText(string text)
        {
            Assert.False(TargetUnit.TryParse(text, out var unit));
            Assert.Null(unit);
        }

        [Fact]
        public void TargetRolloverIsADayCountOrASymbol()
        {
            var days = (TargetRollover)ParameterHelpers.TryDeserialize(nameof(TargetRollover), "Roll 5");
            var symbol = (TargetRollover)ParameterHelpers.TryDeserialize(nameof(TargetRollover), "Roll CLZ26");

            Assert.Equal(5, days.NumberOfDays);
            Assert.Null(days.RolloverSymbol);
            Assert.Equal("CLZ26", symbol.RolloverSymbol);
            Assert.Null(symbol.NumberOfDays);
            Assert.Equal("Roll 5", days.Serialize());
            Assert.Equal(new TargetRollover(5), days);
        }

        [Theory]
        [InlineData("Roll ")]
        [InlineData("Rollover 5")]
        [InlineData("5")]
        [InlineData(null)]
        public void TargetRolloverRejectsMalformedText(string text)
        {
            Assert.False(TargetRollover.TryParse(text, out var rollover));
            Assert.Null(rollover);
        }

        [Fact]
        public void WeeklyFrequencyKeepsItsWeekStartThroughSerializeAndParse()
        {
            var weekly = new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Weekly, 2, VeldeliaWeeklyFrequencyDay.Wednesday);

            Assert.True(VeldeliaSymbolFrequency.TryParse(weekly.Serialized(), out var parsed));
            Assert.Equal(weekly, parsed);
            Assert.True(VeldeliaSymbolFrequency.TryParse("DW, D3", out var native));
            Assert.Equal(new VeldeliaSymbolFrequency(VeldeliaSymbolFrequencyType.Weekly, 1, VeldeliaWeeklyFrequencyDay.Wednesday), native);
        }

        [Fact]
        public void BoxingACombinedQuantityFormatTypeThrows()
        {
            Assert.Throws<System.NotSupportedException>(() => (QuantityFormatType.DigitGrouping | QuantityFormatType.Suffix).Box());
        }
    }
}
