using System;
using System.Collections.Generic;
using Ellevo.Data;
using Ellevo.Data.Curve;
using QuadeRex.Collections;
using Xunit;

namespace Storm.Tests.EllevoData
{
    public class FormulaResolverTests
    {
        [Fact]
        public void InlineFormulaResolvesEachSymbolItNames()
        {
            var result = new Connection("CLF27", "NGF27").Resolve("=clf27 - 2 * \"ngf27\"");

            Assert.Null(result.ErrorMessage);
            Assert.Equal(SynchronizationStatus.Stable, result.Status);
            Assert.True(result.IsValidSymbol);
            Assert.Equal("=CLF27 - 2 * \"NGF27\"", result.Description);
        }

        [Fact]
        public void InlineFormulaWithAnUnknownSymbolIsAnError()
        {
            var result = new Connection("CLF27").Resolve("=clf27 - xyz9");

            Assert.Equal(SynchronizationStatus.Error, result.Status);
            Assert.False(result.IsValidSymbol);
            Assert.Contains("xyz9", result.ErrorMessage);
        }

        [Fact]
        public void DisposedAggregatedLiveStatusNoLongerFollowsItsSources()
        {
            var source = new SynchronizationStatusSource();
            var aggregate = WithSynchronizationStatusHelpers.GetAggregatedLiveSyncStatus(source);
            var changes = 0;
            aggregate.PropertyChanged += (sender, args) => changes++;

            source.Source = WithSynchronizationStatusHelpers.Synchronizing;
            ((IDisposable)aggregate).Dispose();
            source.Source = WithSynchronizationStatusHelpers.Stable;

            Assert.Equal(1, changes);
        }

        /// <summary>A connection whose exact symbol search knows a few symbols, case-insensitively.</summary>
        private sealed class Connection : SymbolSearchFacet
        {
            private readonly HashSet<string> _symbols;

            public Connection(params string[] symbols) => _symbols = new HashSet<string>(symbols, StringComparer.OrdinalIgnoreCase);

            public T AsFacet<T>() where T : class, MarketConnection => this as T;
            public bool IsDisposed => false;
            public void Dispose() { }

            public SynchronizedResult<MarketSymbol> ExactSymbolSearch(string searchString) =>
                _symbols.TryGetValue(searchString, out var symbol)
                    ? SynchronizedResultHelpers.MakeStatic<MarketSymbol>(SynchronizationStatus.Stable, result: new Symbol(symbol))
                    : SynchronizedResultHelpers.MakeStatic<MarketSymbol>(SynchronizationStatus.Stable);

            public SymbolSearchResult SmartSymbolSearch(string searchString, int criteria = 0, string searchRootFolder = null) => throw new NotSupportedException();
            public SymbolTreePathQueryResult GetSymbolTreePath(string symbolName) => throw new NotSupportedException();
        }

        private sealed class Symbol : MarketSymbolInfo
        {
            public Symbol(string symbol) => Name = symbol;
            private string Name { get; }
            string MarketSymbol.Symbol => Name;
            public string Description => Name;
            public string FidGroup => null;
            public IEnumerable<string> AltExchanges => null;
            public string ExchangeCode => null;
            public bool TableSupported => false;
            public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes => default;
            public bool CurveBuilderViable => false;
            public DateTime? ExpirationDate => null;
            public DateTime? DisplayDate => null;
            public string OptionRoot => null;
            public string Underlier => null;
            public string SecurityType => null;
            public double? StrikePrice => null;
            public string ExchangeCurrency => null;
            public string LotUnit => null;
            public double? ConversionFactor => null;
            public TimeZoneInfo TimeZone => null;
            public CurveNodePeriod CurvePeriod => default;
            public string DataProvider => null;
            public string NativeFrequency => null;
        }
    }
}
