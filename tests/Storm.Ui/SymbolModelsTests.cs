using System.Linq;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.Layout;
using Storm.Tests.StormLayout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class SymbolModelsTests
    {
        private static readonly FieldSpec Open = new FieldSpec("open", "Open", "Open", FieldValueType.Double, null, FieldAggregationMethod.Average, queryTypes: FieldQueryTypeSupport.Daily);
        private static readonly FieldSpec Close = new FieldSpec("close", "Close", "Close", FieldValueType.Double, null, FieldAggregationMethod.Average, queryTypes: FieldQueryTypeSupport.Daily);

        [Fact]
        public void HighlightedSymbolsShowTheFieldsTheyShareAndCheckingOneSelectsItForAll()
        {
            var model = NewModel();
            var cl = Symbol("CL", DefaultFieldSetId.Instance, new[] { Open, Close }, "Close");
            var ng = Symbol("NG", DefaultFieldSetId.Instance, new[] { Open, Close }, "Open", "Close");
            model.AddAll(new[] { cl, ng });

            model.SetHighlightedSymbols(new[] { cl, ng });

            Assert.Equal(new bool?[] { null, true }, model.SelectedFields.Select(f => f.Selected));
            model.SelectedFields.First(f => f.Name == "Open").Selected = true;
            Assert.True(cl["Open"] && ng["Open"]);
            Assert.True(model.HasValidSelection);
        }

        [Fact]
        public void SymbolsWithOtherFieldsAreNotMerged()
        {
            var model = NewModel();
            var cl = Symbol("CL", DefaultFieldSetId.Instance, new[] { Open, Close }, "Close");
            var tbl = Symbol("TBL", new global::Ellevo.Data.TorriRix.FormulaFieldSetHub.SetId("TBL"), new[] { Close }, "Close");
            model.AddAll(new[] { cl, tbl });

            model.SetHighlightedSymbols(new[] { cl, tbl });

            Assert.Empty(model.SelectedFields);
            Assert.Equal("Current symbol selection contains incompatible sets of fields.", model.SelectionErrorInfo);
        }

        private static SelectedSymbolsWithFieldsModel NewModel() =>
            new SelectedSymbolsWithFieldsModel(symbols => new MergedSelectedHistorySymbols(null, symbols),
                Fake<IQueryContextSource>.With(("QueryContext", (QueryContext)AggregationType.Daily)));

        private static SelectedSymbol Symbol(string name, FieldSetId id, FieldSpec[] fields, params string[] selected)
        {
            var leaf = Fake<SymbolResolutionResult>.With(("Symbol", name), ("Status", SynchronizationStatus.Stable), ("IsValidSymbol", (bool?)true));
            var fieldSet = Fake<FieldSet>.With(("Id", id), ("Fields", fields.ToReadOnlyArray()), ("Status", SynchronizationStatus.Stable));
            return new SelectedSymbol(leaf, new Connection(fieldSet), SymbolSelectionContext.History, null, null, selected, null);
        }

        private sealed class Connection : FieldSetFacet
        {
            private readonly FieldSet _fieldSet;

            public Connection(FieldSet fieldSet) => _fieldSet = fieldSet;

            public T AsFacet<T>() where T : class, MarketConnection => this as T;
            public bool IsDisposed => false;
            public void Dispose() { }
            public FieldSet GetFieldSet(FieldSetKey fieldSetKey) => _fieldSet;
            public string SerializeFieldSetId(FieldSetId fieldSetId) => null;
            public bool TryDeserializeFieldSetId(string s, out FieldSetId fieldSetId) => (fieldSetId = null) != null;
            public FieldSetId GetFieldSetId(MarketSymbol marketSymbol) => null;
        }
    }
}
