using System;
using Ellevo.Data;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class IntradayTimeZoneFetcherTests
    {
        [Fact]
        public void WithoutAConnectionEachSymbolCompletesWithNoTimeZone()
        {
            var fetcher = new IntradayTimeZoneFetcher(new[] { "CL", "NG" }, null);
            fetcher.Start();

            Assert.Equal(SynchronizationStatus.Stable, fetcher.Status);
            Assert.Equal(new[] { Tuple.Create("CL", (TimeZoneInfo)null), Tuple.Create("NG", (TimeZoneInfo)null) }, fetcher.Results);
        }
    }
}
