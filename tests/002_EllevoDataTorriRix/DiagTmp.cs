using System;
using System.Linq;
using System.Threading;
using Ellevo.Data;
using Storm.Tests.MarketServer;
using Xunit;
using Xunit.Abstractions;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class DiagTmp : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server; private readonly ITestOutputHelper _o;
        public DiagTmp(MarketServerFixture server, ITestOutputHelper o) { _server = server; _o = o; }

        static string Dump(object o, int depth)
        {
            if (o == null || depth > 3) return "";
            var sb = new System.Text.StringBuilder(o.GetType().Name + "{");
            foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                var v = f.GetValue(o);
                if (v == null) { sb.Append(f.Name + "=null;"); continue; }
                var st = v.GetType().GetProperty("Status")?.GetValue(v);
                var ds = v.GetType().GetProperty("DownloadStatus")?.GetValue(v);
                if (st != null || ds != null) sb.Append($"{f.Name}:{v.GetType().Name}[{st}/{ds}];");
                if (f.Name.Contains("series") || f.Name.Contains("Series") || f.Name.Contains("inner") || f.Name == "_target") sb.Append(Dump(v, depth + 1));
            }
            return sb.Append("}").ToString();
        }

        [Fact]
        public void Diag()
        {
            var bad = Create(_server, "alice", " ");
            string message = null;
            bad.CredentialsNeeded += (service, error) => message = error;
            using var quote = bad.GetQuote("CL.F27");
            WaitUntil(() => message != null);
            var connection = Create(_server);
            using var series = connection.GetTimeSeries(new SingleSymbolEntity("CL.Z26"), Aggregation.Daily);
            for (int i = 0; i < 50; i++)
            {
                var s = On(() => $"{series.Status} {series.ErrorMessage} {series.Count()} init={series.IsInitialized} " + Dump(series, 0));
                _o.WriteLine(s);
                if (s.StartsWith("Success") && !s.Contains(" 0 ")) return;
                Thread.Sleep(200);
            }
            Assert.Fail("stuck");
        }
    }
}
