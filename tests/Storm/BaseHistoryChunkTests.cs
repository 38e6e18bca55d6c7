using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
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

        private sealed class LiveBars : BindingList<HistoryBar>, IIndexedQuery<HistoryBar>, IDownloadStatus, IDisposable
        {
            public DownloadStatus DownloadStatus => DownloadStatus.Done;
            public ErrorMessage ErrorDescription => null;
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public void Dispose() { }
        }

        private sealed class LiveBarsChunk : LiveChunk<LiveBars, HistoryBar>
        {
            private sealed class Data : IChunkData<HistoryBar>
            {
                public DateTime Begin { get; init; }
                public DateTime? End => null;
                public IAsyncQueryResult<HistoryBar> MakeCheckQuery() => null;
            }

            public LiveBarsChunk(LiveBars bars, DateTime begin) : base(bars, new Data { Begin = begin }, false) { }
        }

        [Fact]
        public void ALiveChangeOfABarAfterAnInterpolatedGapReinterpolatesTheGapFromTheBarBeforeItAndIsReported()
        {
            var bars = new LiveBars
            {
                new HistoryBar { TradeDate = new DateTime(2026, 12, 1), Close = 10 },
                new HistoryBar { TradeDate = new DateTime(2026, 12, 4), Close = 16 },
            };
            var chunk = new LiveBarsChunk(bars, new DateTime(2026, 12, 1));
            bars.ResetBindings();
            chunk.FillInterpolate(null, null, Enumerable.Empty<HistoryBar>(), new DateTime(2026, 12, 4));
            var changed = new List<DateTime?>();
            chunk.BarChanged += (sender, date) => changed.Add(date);

            bars[1] = new HistoryBar { TradeDate = new DateTime(2026, 12, 4), Close = 22 };

            Assert.Equal(new double?[] { 10, 14, 18, 22 }, Enumerable.Range(0, chunk.Count).Select(i => chunk[i].Close));
            Assert.Equal(new DateTime(2026, 12, 3), chunk[2].TradeDate);
            Assert.Contains(new DateTime(2026, 12, 4), changed);
        }
    }
}
