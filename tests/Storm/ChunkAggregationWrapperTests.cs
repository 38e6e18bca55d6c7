using System;
using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex;
using Xunit;

namespace Storm.Tests.Storm
{
    public class ChunkAggregationWrapperTests
    {
        private sealed class Chunk : ILiveChunk<HistoryBar>
        {
            public readonly List<HistoryBar> Bars = new List<HistoryBar>();

            public void Change(int index, HistoryBar bar)
            {
                Bars[index] = bar;
                BarChanged?.Invoke(this, bar.TradeDate);
            }

            public event Action<IHistoryChunk<HistoryBar>, DateTime?> BarChanged;
            public event Action<IHistoryChunk<HistoryBar>, StorageChangeType> StorageChanged { add { } remove { } }
            public DateTime Begin => new DateTime(2026, 11, 1);
            public DateTime? End => null;
            public int Count => Bars.Count;
            public HistoryBar this[int index] => Bars[index];
            public bool IsEmpty => Bars.Count == 0;
            public bool IsReady => true;
            public bool? EOD => false;
            public bool Current => true;
            public bool FixAggregatedData => false;
            public DateTime? GetEODCheckResult() => null;
            public HistoryBar? FirstDailyBar => null;
            public HistoryBar? LastDailyBar => null;
            public void SetFirstBar(HistoryBar? bar) { }
            public void SetLastBar(HistoryBar? bar) { }
            public IEnumerable<HistoryBar> FillUsePrevious(IHistoryChunk<HistoryBar> previous, IEnumerable<HistoryBar> lastBars, DateTime lastDate) => Bars;
            public IEnumerable<HistoryBar> FillUseNext(IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars) => Bars;
            public IEnumerable<HistoryBar> FillInterpolate(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate) => Bars;
            public IEnumerable<HistoryBar> FillInterpolateTradedDays(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate) => Bars;
            public IEnumerable<HistoryBar> FillInterpolateSkipWeekends(IHistoryChunk<HistoryBar> previous, IHistoryChunk<HistoryBar> next, IEnumerable<HistoryBar> lastBars, DateTime lastDate) => Bars;
            public void Dispose() { }
        }

        private static DateTime Month(DateTime date) => new DateTime(date.Year, date.Month, 1);

        [Fact]
        public void EachMonthGetsTheDatesOfItsOwnBars()
        {
            var chunk = new Chunk();
            chunk.Bars.Add(new HistoryBar { TradeDate = new DateTime(2026, 11, 3), Close = 10, ExpirationDate = new Date(2026, 12, 1), DisplayDate = new Date(2026, 12, 1) });
            chunk.Bars.Add(new HistoryBar { TradeDate = new DateTime(2026, 11, 4), Close = 11, ExpirationDate = new Date(2026, 12, 1), DisplayDate = new Date(2026, 12, 1) });
            chunk.Bars.Add(new HistoryBar { TradeDate = new DateTime(2026, 12, 1), Close = 12, ExpirationDate = new Date(2027, 1, 1), DisplayDate = new Date(2027, 1, 1) });

            var wrapper = new ChunkAggregationWrapper(chunk, Month, null, false);

            Assert.Equal(new Date(2026, 12, 1), wrapper[0].ExpirationDate);
            Assert.Equal(new Date(2027, 1, 1), wrapper[1].ExpirationDate);
            Assert.Equal(new Date(2027, 1, 1), wrapper[1].DisplayDate);
        }

        [Fact]
        public void AWeightedLastBarThatChangesAloneInItsMonthKeepsItsPrices()
        {
            var chunk = new Chunk();
            chunk.Bars.Add(new HistoryBar { TradeDate = new DateTime(2026, 11, 3), High = 11, Low = 9, Close = 10, Weight = 1 });
            chunk.Bars.Add(new HistoryBar { TradeDate = new DateTime(2026, 12, 1), High = 21, Low = 19, Close = 20, Weight = 2 });
            var wrapper = new ChunkAggregationWrapper(chunk, Month,
                new AggregationMethods { HighLowMethod = HighLowAggregationMethod.ForFutureSeries, CloseMethod = CloseAggregationMethod.Average }, false);
            Assert.Equal(20, wrapper[1].Close);

            chunk.Change(1, new HistoryBar { TradeDate = new DateTime(2026, 12, 1), High = 23, Low = 21, Close = 22, Weight = 2 });

            Assert.Equal(23, wrapper[1].High);
            Assert.Equal(21, wrapper[1].Low);
            Assert.Equal(22, wrapper[1].Close);
        }
    }
}
