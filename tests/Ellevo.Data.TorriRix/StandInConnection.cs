using System;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using QuadeRex;
using Storm.Tests.MarketServer;
using Xunit;

namespace Storm.Tests.EllevoDataTorriRix
{
    /// <summary>
    /// The market connection to the server stand-in, made as Storm's DataSourceManager makes it.
    /// </summary>
    internal static class StandInConnection
    {
        public static GvIpcMarketConnection Create(MarketServerFixture server, string username = "alice", string password = "pw")
        {
            // One work item at a time and in order, as on the add-in's thread (a plain context runs the server's frames out of order).
            SynchronizationContext.SetSynchronizationContext(new ThreadPoolSynchronizationContext());
            var set = ServerSet.From(ServerSetSource.File, ("NAME", "Stand-in"), ("MT", $"bin://127.0.0.1:{server.BinaryAddress.Port}"),
                ("AVALANCHE", server.HttpAddress), ("NEWS_PAGE_PROVIDER", server.HttpAddress + "news/"));
            var connection = GvIpcMarketConnection.FromServerSetAndProductIds(set, new AsyncSemaphore(AvalancheConnection.DefaultConnectionLimit), new[] { "MVXLT" });
            connection.AsFacet<CredentialsFacet>().SetCredentials("BraveTia", username, password);
            return connection;
        }

        /// <summary>Runs on the connection's context, between its own work items (the live updates keep coming).</summary>
        public static T On<T>(Func<T> read)
        {
            var context = (ThreadPoolSynchronizationContext)SynchronizationContext.Current;
            using var ran = new ManualResetEventSlim();
            (T Value, Exception Error) result = default;
            context.Enqueue(() =>
            {
                try { result.Value = read(); }
                catch (Exception e) { result.Error = e; }
                finally { ran.Set(); }
            });
            ran.Wait();
            return result.Error == null ? result.Value : throw new AggregateException(result.Error);
        }

        public static void WaitUntil(Func<bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!On(done) && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(On(done), "timed out");
        }
    }
}
