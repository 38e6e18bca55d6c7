using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Data;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class SymbolPropertiesModelTests
    {
        [Fact]
        public void PropertiesOfTheSymbolsAddedAreOfferedOnceEachAndChecked()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var connection = new Connection();
            using var model = new InsertSymbolPropertiesModel(connection, Enumerable.Empty<string>());

            model.AddSymbols(new[] { new SelectedPropertiesSymbol("CL", connection), new SelectedPropertiesSymbol("NG", connection) });
            Assert.False(model.HasValidSelection);
            connection.Answer("CL", "Exchange", "Currency");
            connection.Answer("NG", "Exchange", "Unit");

            Assert.Equal(new[] { "Exchange", "Currency", "Unit" }, model.Properties.Select(p => p.Name));
            Assert.True(model.Properties.All(p => p.On) && model.AllSymbolsHaveProperties && model.HasValidSelection);
        }

        [Fact]
        public void PropertiesOfSymbolsAddedAfterAllWereRemovedAreChecked()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var connection = new Connection();
            using var model = new InsertSymbolPropertiesModel(connection, new[] { "Exchange" });

            model.AddSymbols(new[] { new SelectedPropertiesSymbol("CL", connection) });
            connection.Answer("CL", "Exchange", "Currency");
            model.SelectedSymbolsModel.ClearSymbols();
            model.AddSymbols(new[] { new SelectedPropertiesSymbol("NG", connection) });
            connection.Answer("NG", "Exchange", "Unit");

            Assert.Equal(new[] { "Exchange", "Unit" }, model.Properties.Select(p => p.Name));
            Assert.True(model.Properties.All(p => p.On));
        }

        private sealed class Connection : SymbolPropertiesFacet
        {
            private readonly Dictionary<string, TaskCompletionSource<IEnumerable<SymbolProperty>>> _answers = new();

            public void Answer(string symbol, params string[] keys) => _answers[symbol].SetResult(keys.Select(k => new SymbolProperty(k)).ToList());

            public Task<IEnumerable<SymbolProperty>> GetSymbolProperties(SymbolEntity symbol, CancellationToken cancellation = default) =>
                (_answers[symbol.Expression] = new TaskCompletionSource<IEnumerable<SymbolProperty>>()).Task;

            public SynchronizedResult<System.Text.Json.JsonElement> GetSymbolInformation(SymbolEntity symbol, CancellationToken cancellation = default) => null;
            public T AsFacet<T>() where T : class, MarketConnection => this as T;
            public bool IsDisposed => false;
            public void Dispose() { }
        }
    }
}
