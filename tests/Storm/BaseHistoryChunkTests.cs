using System;
using System.Linq;
using Xunit;

namespace Storm.Tests.Storm
{
    public class BaseHistoryChunkTests
    {
        [Fact]
        public void InterpolatedBarsKeepTheMissingValuesOfThePreviousBarMissing()
        {
            var previous = new HistoryBar { TradeDate = new DateTime(2026, 12, 10), Close = 10 };
            var next = new HistoryBar { TradeDate = new DateTime(2026, 12, 14), Open = 13, Close = 14, OpenInterest = 100, Volume = 50 };

            var withWeekends = BaseHistoryChunk<HistoryBar>.InterpolateBarsWithWeekends(previous, next, 3).ToList();
            Assert.Equal(new double?[] { 11, 12, 13 }, withWeekends.Select(b => b.Close));
            Assert.All(withWeekends, b => Assert.Null(b.OpenInterest));
            Assert.All(withWeekends, b => Assert.Null(b.Volume));

            // Dec 11 is a Friday: the weekend gets no bar.
            var skipWeekends = BaseHistoryChunk<HistoryBar>.InterpolateBarsSkipWeekends(previous, next, 3).ToList();
            Assert.Equal(new double?[] { 12 }, skipWeekends.Select(b => b.Close));
            Assert.All(skipWeekends, b => Assert.Null(b.Open));
            Assert.All(skipWeekends, b => Assert.Null(b.OpenInterest));
        }
    }
}
