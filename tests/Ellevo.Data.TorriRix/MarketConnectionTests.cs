using System;
using System.Linq;
using Ellevo.Data;
using Storm.Tests.MarketServer;
using Xunit;
using static Storm.Tests.EllevoDataTorriRix.StandInConnection;

namespace Storm.Tests.EllevoDataTorriRix
{
    public class MarketConnectionTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public MarketConnectionTests(MarketServerFixture server) => _server = server;

        [Fact]
        public void SymbolSearchFindsTheSymbolsWhoseDescriptionHoldsTheText()
        {
            var connection = Create(_server);

            using var search = On(() => connection.SmartSymbolSearch("Crude Oil Jan"));
            WaitUntil(() => search.Status == SynchronizationStatus.Stable && search.Results.Any());
            Assert.Contains("CL.F27", search.Results.Select(symbol => symbol.Symbol));
            Assert.DoesNotContain("ACME", search.Results.Select(symbol => symbol.Symbol));
        }

        [Fact]
        public void DailySeriesHoldsTheSymbolsBarsInDateOrder()
        {
            var connection = Create(_server);

            using var series = On(() => connection.GetTimeSeries(new SingleSymbolEntity("CL.Z26"), Aggregation.Daily));
            WaitUntil(() => series.Status == SynchronizationStatus.Stable && series.Any());
            var close = series.AvailableFields.Single(field => field.Name == "Close");
            var (first, times) = On(() => ((series.First().Time, series.First().GetSlow(close)), series.Select(bar => bar.Time).ToList()));
            Assert.Equal((new DateTime(2026, 9, 1), (object)69.79), first);
            Assert.Equal(times.OrderBy(time => time), times);
        }

        [Fact]
        public void RefusedLoginIsReportedAsCredentialsNeededWithTheServersMessage()
        {
            var connection = Create(_server, "alice", " ");
            string message = null;
            connection.CredentialsNeeded += (service, error) => message = error;

            using var quote = On(() => connection.GetQuote("CL.F27"));
            WaitUntil(() => message != null);
            Assert.Equal("Invalid login or password.", message);
        }
    

        [Fact]
        public void IntradaySeriesHoldsTheBarsOfTheIntervalAsked()
        {
            var connection = Create(_server);

            using var series = On(() => connection.GetTimeSeries(new SingleSymbolEntity("ACME"), Aggregation.Intraday(15)));
            WaitUntil(() => series.Status == SynchronizationStatus.Stable && series.Any());
            var close = series.AvailableFields.Single(field => field.Name == "Close");
            var bars = On(() => series.Take(2).Select(bar => (bar.Time, bar.GetSlow(close))).ToList());
            Assert.Equal(new[] { (new DateTime(2026, 12, 15, 14, 30, 0), (object)184.16), (new DateTime(2026, 12, 15, 14, 45, 0), (object)183.86) }, bars);
        }

        [Fact]
        public void ForwardCurveHoldsTheRootsLiveContractsInDeliveryOrder()
        {
            var connection = Create(_server);

            using var curve = On(() => connection.GetCurve(new SingleSymbolEntity("CL"), CurveOptions.Default));
            WaitUntil(() => curve.Status == SynchronizationStatus.Stable && curve.Any());
            var months = On(() => curve.Select(bar => bar.Time).ToList());
            Assert.Equal(months.OrderBy(month => month), months);
            Assert.Contains(new DateTime(2027, 3, 1), months);
            Assert.DoesNotContain(new DateTime(2026, 12, 1), months); // CL.Z26 has expired
        }

        [Fact]
        public void OptionChainPairsTheCallAndPutOfEachStrikeOfTheGroup()
        {
            var connection = Create(_server);

            var groups = On(() => connection.GetOptionGroups("CL.G27"));
            WaitUntil(() => groups.Status == SynchronizationStatus.Stable && groups.Items.Any());
            using var chain = On(() => connection.GetOptionChainAnalytics(groups.Items.Single(), null, new OptionChainAnalyticsParameters()));
            WaitUntil(() => chain.Status == SynchronizationStatus.Stable && chain.Count == 3);
            var rows = On(() => chain.Select(row => (row.Strike, row.CallSide.PriceSymbol, row.PutSide.PriceSymbol, row.CallSide.Delta > 0 && row.PutSide.Delta < 0)).ToList());
            Assert.Equal(new[] { (65.0, "LO.F27.C65", "LO.F27.P65", true), (70.0, "LO.F27.C70", "LO.F27.P70", true), (75.0, "LO.F27.C75", "LO.F27.P75", true) }, rows);
        }

        [Fact]
        public void SymbolTreeBranchOfAnExchangeHoldsItsSymbols()
        {
            var connection = Create(_server);

            var root = On(() => connection.SymbolTreeRoot);
            WaitUntil(() => root.ChildBranches.Any(branch => branch.Name == "NYMEX"));
            var nymex = On(() => root.ChildBranches.Single(branch => branch.Name == "NYMEX"));
            WaitUntil(() => nymex.ChildLeaves.Any()); // reading the children asks for them
            var leaves = On(() => nymex.ChildLeaves.Select(leaf => leaf.Symbol).ToList());
            Assert.Contains("CL.F27", leaves);
            Assert.Contains("LO.F27.P75", leaves);
            Assert.DoesNotContain("ACME", leaves);
        }

        [Fact]
        public void FormulaSeriesIsTheFormulaOverTheDaysItsSymbolsShare()
        {
            var connection = Create(_server);

            using var series = On(() => connection.GetTimeSeries(new SingleSymbolEntity("@CL_SPREAD"), Aggregation.Daily));
            WaitUntil(() => series.Status == SynchronizationStatus.Stable && series.Any());
            var close = series.AvailableFields.Single(field => field.Name == "Close");
            var first = On(() => (series.First().Time, Close: (double)series.First().GetSlow(close)));
            Assert.Equal(new DateTime(2026, 9, 1), first.Time);
            Assert.Equal(70.16 - 70.85, first.Close, 6); // CL.F27 - CL.G27
        }

        [Fact]
        public void InformationOnASymbolTheServerDoesNotKnowEndsInAnError()
        {
            var connection = Create(_server);

            using var information = On(() => connection.GetSymbolInformation(new SingleSymbolEntity("NO.SUCH")));
            WaitUntil(() => information.Status == SynchronizationStatus.Error);
        }

        [Fact]
        public void ExactSearchForASymbolTheServerDoesNotKnowFindsNoneWithoutAnError()
        {
            var connection = Create(_server);

            using var search = On(() => connection.ExactSymbolSearch("NO.SUCH"));
            WaitUntil(() => search.Status != SynchronizationStatus.Synchronizing);
            Assert.Equal((SynchronizationStatus.Stable, (MarketSymbol)null), On(() => (search.Status, search.Result)));
        }

        [Fact]
        public void FormulaAskedInAnotherNamespaceIsNotTheAnswerOfTheFirst()
        {
            var connection = Create(_server);

            using var inUser = On(() => connection.GetFormula("CL_SPREAD", "USER", true));
            using var inShared = On(() => connection.GetFormula("CL_SPREAD", "SHARED", true));
            Assert.NotSame(inUser, inShared);
        }

        [Fact]
        public void AFieldOfAnArrayOfValuesIsNotTakenForAYield()
        {
            Assert.Equal(FieldValueType.Unknown, global::Ellevo.Data.TorriRix.FieldSetHelper.MapFieldValueType("Strip", global::Ellevo.Connectivity.IpcClient.MvFieldType.FieldArray));
        }
    }
}
