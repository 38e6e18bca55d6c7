using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using Xunit;

namespace Storm.Tests.IpcClient
{
    public class ClientStateTests
    {
        [Fact]
        public void FirstValueOfAnEmptyColumnLandsOnItsRow()
        {
            var table = new DataTable<int>(new[] { FieldValueConstants.Empty }, null, null);
            table.Add(new[] { new FieldValue(1.5) }.ToReadOnlySlice(), (in ReadOnlySlice<FieldValue> values, int index, ref bool hasMore) => 1);

            Assert.Equal(1, table.Count);
            Assert.Equal(new FieldValue(1.5), table[0][0]);
        }

        [Fact]
        public async Task AwaitWithAnAlreadyCancelledTokenEndsAtOnce()
        {
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            var awaiting = Task.Run(async () => await new PendingDownload().WithCancellation(cancelled.Token));

            Assert.Same(awaiting, await Task.WhenAny(awaiting, Task.Delay(TimeSpan.FromSeconds(10))));
            await Assert.ThrowsAsync<OperationCanceledException>(() => awaiting);
        }

        [Fact]
        public void FailedSendClosesTheLink()
        {
            var link = new FailingLink();
            using var instance = new AsyncServerConnectionInstance(link, new ConnectionDetails());
            instance.Send(5, "Quote", "GET_DAILY", "", "", (in ResponseMessage message) => { });

            Assert.True(link.Closed.Wait(TimeSpan.FromSeconds(10)), "the link stayed open after its send failed");
        }

        private sealed class PendingDownload : IDownloadStatus
        {
            public DownloadStatus DownloadStatus => DownloadStatus.Waiting;
            public ErrorMessage ErrorDescription => null;
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
        }

        private sealed class FailingLink : ISingleServerConnection
        {
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();
            public string Host => "127.0.0.1";
            public int Port => 1;
            public bool PasswordExpired => false;
            public void Send(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock)
                => throw new System.IO.IOException("broken pipe");
            public void SendHeartbeat(int id) => throw new System.IO.IOException("broken pipe");
            public void Dispose() => Closed.Set();
        }
    }
}
