using System.Collections.Generic;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class SyncStatusWaiterTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ASourceRetriedAfterItsErrorGivesTheResultWhenItIsStableBesideTheOther(bool otherStableFirst)
        {
            var a = new SynchronizationStatusStub(SynchronizationStatus.Synchronizing);
            var b = new SynchronizationStatusStub(SynchronizationStatus.Synchronizing);
            var results = new List<SynchronizationStatus>();
            DualSyncStatusWaiter<SynchronizationStatusStub, SynchronizationStatusStub>.StartMonitoring(
                a, b, (x, y) => results.Add(x.Status), (x, y) => false);

            if (otherStableFirst) b.SetStable();
            a.SetError("disconnected");
            if (!otherStableFirst) b.SetStable();
            Assert.Empty(results);

            a.SetSynchronizing();
            a.SetStable();
            Assert.Equal(new[] { SynchronizationStatus.Stable }, results);
        }
    }
}
