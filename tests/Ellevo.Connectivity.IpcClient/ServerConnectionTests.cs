using System;
using System.Linq;
using System.Text;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Authentication;
using Xunit;
using static Storm.Tests.IpcClient.FakeServer;

namespace Storm.Tests.IpcClient
{
    public class ServerConnectionTests
    {
        private static void WaitFor<R>(IAsyncQueryResult<R> result)
        {
            using var received = new ManualResetEventSlim();
            bool Done() => result.DownloadStatus == DownloadStatus.OK || result.DownloadStatus == DownloadStatus.Error;
            result.ResponseReceived += _ => received.Set();
            result.PropertyChanged += (_, _) => { if (Done()) received.Set(); };
            if (Done())
                received.Set();
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)), "no response");
        }

        [Fact]
        public void QueryLogsInThenDecodesGv5RowIntoFieldValues()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            using var server = new FakeServer();
            using var connection = server.Connect(SecureCredentials.TryMake("alice", "pw"));

            var fields = new[] { new CustomField("close", CustomFieldType.Double), new CustomField("symbol", CustomFieldType.String) };
            var result = connection.GetDaily().Async.Where(row => row.PriceSymbol == "CL").Select(fields, "tradedatetimegmt");

            var login = server.AcceptLogin();
            Assert.StartsWith("Authentication/LOGIN?gv.password='7077',gv.login='616c696365',gv.useragent='", login);

            var query = server.Read();
            Assert.Equal(("Quote", "GET_DAILY", "tradedatetimegmt,close,symbol", "gv.pricesymbol='CL'"),
                (query.Service, query.Request, query.Fields, query.Conditions));

            var day = new DateTime(2024, 1, 2);
            server.Reply(query.StreamId, StreamEnd, null, Table(1, 3,
                V(31), I64(day.Ticks), V(1), I64(BitConverter.DoubleToInt64Bits(71.5)), V(10), S16("CL")));
            WaitFor(result);

            Assert.Equal(DownloadStatus.OK, result.DownloadStatus);
            var bar = Assert.Single(result);
            Assert.Equal(day, bar.Time);
            Assert.Equal(71.5, bar.Get<double?>(0));
            Assert.Equal("CL", bar.Get<string>(0));
        }

        [Fact]
        public void ErrorResponseSurfacesAsErrorStatus()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            using var server = new FakeServer();
            using var connection = server.Connect(SecureCredentials.TryMake("alice", "pw"));
            var result = connection.GetQuotes().Async.Select(row => row.Close);

            server.AcceptLogin();
            var query = server.Read();
            server.Reply(query.StreamId, StreamEnd | Error | (102 << 8), "No such symbol", null);
            WaitFor(result);

            Assert.Equal(DownloadStatus.Error, result.DownloadStatus);
            var error = Assert.IsType<ServerErrorMessage>(result.ErrorDescription);
            Assert.Equal(102, error.ErrorCode);
            Assert.Equal("No such symbol", error.ToString());
        }

        [Fact]
        public void JsonTableIsDecodedIntoTableStorage()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            using var server = new FakeServer();
            using var connection = server.Connect(new BearerToken("tok"));
            using var changed = new ManualResetEventSlim();
            var table = connection.GetTable<KnownFields>(row => row.PriceSymbol == "CL");
            table.TableChanged += changed.Set;

            Assert.StartsWith("Authentication/LOGIN?gv.token='tok',", server.AcceptLogin());
            var query = server.Read();
            Assert.Equal(("GET_TABLE", "", "gv.pricesymbol='CL'"), (query.Request, query.Fields, query.Conditions));
            server.Reply(query.StreamId, StreamEnd | Json, null, Encoding.UTF8.GetBytes(
                "{\"columns\":[{\"name\":\"tenor\",\"type\":\"string\"},{\"name\":\"price\",\"type\":\"float\",\"decimals\":2}]," +
                "\"data\":[[\"Jan\",1.5],[\"Feb\",null]],\"metadata\":{\"unit\":\"USD\"}}"));
            Assert.True(changed.Wait(TimeSpan.FromSeconds(10)), "no table");

            Assert.Equal(DownloadStatus.OK, table.DownloadStatus);
            Assert.Equal(2, table.Result.Count);
            Assert.Equal("Jan", table.Result.Get<string>(0, "tenor"));
            Assert.Equal(1.5, table.Result.Get<double?>(0, "price"));
            Assert.Null(table.Result.Get<double?>(1, "price"));
            Assert.Equal(2, table.Result.Columns.Single(c => c.Name == "price").Precision);
            Assert.Equal("USD", table.Result.Metadata["unit"]);
        }
    }
}
