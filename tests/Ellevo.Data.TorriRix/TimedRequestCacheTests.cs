using System;
using System.Threading;
using Ellevo.Data.TorriRix;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class TimedRequestCacheTests
    {
        private sealed class Subscription : RefCountedImpl, TimedRequestCacheParkAware
        {
            public Subscription(Action onReleased, ReleasingCallback onReleasing) : base(onReleased, onReleasing) { }
            public bool Parked { get; private set; }
            public bool Resurrected { get; private set; }
            public void OnParked() => Parked = true;
            public void OnResurrected() => Resurrected = true;
        }

        [Fact]
        public void LastReleaseParksTheSubscriptionForTheNextAskerAndPurgeReleasesIt()
        {
            var cache = new TimedRequestCache<string, Subscription>();
            var made = 0;
            Subscription Make(string key, Action onReleased, ReleasingCallback onReleasing)
            {
                made++;
                return new Subscription(onReleased, onReleasing);
            }

            var first = cache.GetOrAdd("CL.F27", Make);
            Assert.Same(first, cache.GetOrAdd("CL.F27", Make));
            first.Dispose();
            first.Dispose();
            Assert.True(first.Parked);
            Assert.False(first.IsReleased);

            Assert.Same(first, cache.GetOrAdd("CL.F27", Make));
            Assert.True(first.Resurrected);
            Assert.Equal(1, made);

            first.Dispose();
            cache.Purge();
            Assert.True(SpinWait.SpinUntil(() => first.IsReleased, 5000));
            Assert.False(cache.ContainsKey("CL.F27"));
        }
    }
}
