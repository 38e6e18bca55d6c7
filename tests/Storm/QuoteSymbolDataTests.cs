using Ellevo.Data;
using Xunit;

namespace Storm.Tests.Storm
{
    public class QuoteSymbolDataTests
    {
        private static QuoteSymbolData Option(double volatility) =>
            new QuoteSymbolData("CL.G27", null, false, new OptionAnalyticsParameters { Volatility = volatility });

        [Fact]
        public void SymbolsWithOtherOptionVolatilitiesAreNotTheSameQuote()
        {
            Assert.NotEqual(Option(20), Option(30));
            Assert.Equal(Option(20), Option(20));
        }

        [Fact]
        public void TheOptionVolatilityIsKeptWithoutConversions()
        {
            Assert.Equal(25, Option(25).ToSymbolData().OptionVolatility);
        }
    }
}
