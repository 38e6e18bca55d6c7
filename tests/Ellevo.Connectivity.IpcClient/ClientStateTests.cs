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

        [Fact]
        public void StrayMessageOfTheLastStreamLeavesTheNextResponseTheFirst()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var oldLink = new QuietLink();
            var newLink = new QuietLink();
            using var oldInstance = new AsyncServerConnectionInstance(oldLink, new ConnectionDetails());
            using var newInstance = new AsyncServerConnectionInstance(newLink, new ConnectionDetails());
            var query = new LiveDynamicQueryResult<object, LiveValue>(new QuietConnection(), "Quote", "ADVISE_QUOTE", "UNADVISE_QUOTE", "gv.pricesymbol='CL'", new[] { "close" }, _ => new LiveValue());
            var row = new BinaryPayload(1, 1, new[] { new FieldValue(1.5) });

            query.OnConnected(oldInstance, global::QuadeRex.ReconnectReason.Initial);
            query.OnDisconnected(global::QuadeRex.ReconnectReason.ConnectionLost);
            query.OnConnected(newInstance, global::QuadeRex.ReconnectReason.ConnectionLost);
            oldInstance.Dispatch(new ResponseMessage(0, oldLink.NextStreamId(), new ResponseCode(0), null, row));
            newInstance.Dispatch(new ResponseMessage(0, newLink.NextStreamId(), new ResponseCode(0), null, row));

            Assert.Equal(DownloadStatus.OK, query.Result.DownloadStatus);
        }

        private sealed class LiveValue : LiveDynamicObjectBase { }

        private sealed class QuietConnection : IAsyncServerConnection
        {
            public void AddListener(AsyncServerConnectionListener listener, SynchronizationContext context) { }
            public void RemoveListener(AsyncServerConnectionListener listener) { }
            public void SetAuthData(global::QuadeRex.Authentication.AuthData authData, bool setAnonymous) { }
        }

        private sealed class QuietLink : ISingleServerConnection
        {
            private readonly System.Collections.Concurrent.BlockingCollection<int> _streamIds = new();
            public int NextStreamId() => _streamIds.TryTake(out var id, TimeSpan.FromSeconds(10)) ? id : throw new TimeoutException("nothing was sent");
            public string Host => "127.0.0.1";
            public int Port => 1;
            public bool PasswordExpired => false;
            public void Send(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock)
                => _streamIds.Add(streamId);
            public void SendHeartbeat(int id) { }
            public void Dispose() { }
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
