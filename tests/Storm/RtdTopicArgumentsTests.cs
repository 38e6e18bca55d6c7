using System;
using System.Collections.Generic;
using Ellevo.Data;
using Xunit;

namespace Storm.Tests.Storm
{
    public class RtdTopicArgumentsTests
    {
        [Fact]
        public void CurveDateArgumentCarriesItsVersionAfterAHash()
        {
            Assert.True(RtdParams.TryParseCurveDateAndVersion("46357#Preliminary", out DateTime? date, out CurveVersionLabel version));
            Assert.Equal(new DateTime(2026, 12, 1), date);
            Assert.Equal("Preliminary", version.ToString());

            Assert.True(RtdParams.TryParseCurveDateAndVersion("2026-12-01", out date, out version));
            Assert.Equal(new DateTime(2026, 12, 1), date);
            Assert.True(version.IsFinal);

            Assert.True(RtdParams.TryParseCurveDateAndVersion(null, out date, out version));
            Assert.Null(date);
            Assert.False(RtdParams.TryParseCurveDateAndVersion("not a date", out date, out version));
        }

        [Fact]
        public void TableInfoTopicsAreFoundBySheetAndTypeUntilDisconnected()
        {
            var tables = new TableSubscriptionManager();
            tables.AddTable(RequestID.Make(1), "$A$1", "Sheet1", TableSubscriptionManager.TableType.History);
            tables.AddTable(RequestID.Make(2), "$F$1", "Sheet1", TableSubscriptionManager.TableType.History);
            tables.AddTable(RequestID.Make(3), "$A$1", "Sheet1", TableSubscriptionManager.TableType.Matrix);

            Assert.Equal(new[] { "$A$1", "$F$1" }, tables.GetAddress("Sheet1", TableSubscriptionManager.TableType.History));

            Assert.True(tables.Unsubscribe(RequestID.Make(1)));
            Assert.Equal(new[] { "$F$1" }, tables.GetAddress("Sheet1", TableSubscriptionManager.TableType.History));
            Assert.True(tables.Unsubscribe(RequestID.Make(2)));
            Assert.Null(tables.GetAddress("Sheet1", TableSubscriptionManager.TableType.History));
            Assert.False(tables.Unsubscribe(RequestID.Make(2)));
            Assert.Equal(new[] { "$A$1" }, tables.GetAddress("Sheet1", TableSubscriptionManager.TableType.Matrix));
        }

        [Fact]
        public void TwoTopicsOfOneManualTriggerAreBothNotifiedUntilEachLeaves()
        {
            var triggers = new ManualTriggersSubscriptionManager();
            var notified = new List<RequestID>();
            triggers.NewUpdates += (IEnumerable<RequestID> ids, in UpdateValue value) => notified.AddRange(ids);
            triggers.Subscribe(RequestID.Make(1), 1, 2, "go");
            triggers.Subscribe(RequestID.Make(2), 1, 2, "go");

            triggers.Notify(1, 2, "go", new UpdateValue((object)1));
            Assert.Equal(new[] { RequestID.Make(1), RequestID.Make(2) }, notified);

            Assert.True(triggers.Unsubscribe(RequestID.Make(1)));
            notified.Clear();
            triggers.Notify(1, new UpdateValue((object)2));
            Assert.Equal(new[] { RequestID.Make(2) }, notified);
        }
    }
}
