using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex.Collections;
using Storm.SubscriptionManagers;
using Xunit;

namespace Storm.Tests.Storm
{
    public class NewRtdCurveTableTests
    {
        [Fact]
        public async Task CellsOfACurveTableAreFilledByIndexColumnKeyAndMetadataField()
        {
            var table = new TableStandIn();
            using var manager = new CurveTableSubscriptionManager(table);
            var updates = new Dictionary<int, UpdateValue>();
            var done = new TaskCompletionSource();
            void Record(int id, UpdateValue value)
            {
                lock (updates)
                {
                    updates[id] = value;
                    if (updates.Count == 5)
                        done.TrySetResult();
                }
            }
            manager.NewUpdates += (IEnumerable<RequestID> ids, in UpdateValue value) => { foreach (var id in ids) Record(id.ID, value); };
            manager.NewMultipleUpdates += list => { foreach (var u in list) Record(u.Id.ID, u.Value); };

            manager.Subscribe(RequestID.Make(1), "CURVE", null, CurveVersionLabel.Final, "Tenor", "Feb", "Price", null);
            manager.Subscribe(RequestID.Make(2), "CURVE", null, CurveVersionLabel.Final, "Tenor", "Mar", "Price", null);
            manager.Subscribe(RequestID.Make(3), "CURVE", null, CurveVersionLabel.Final, "Tenor", "Feb", "Nope", null);
            manager.Subscribe(RequestID.Make(4), "CURVE", null, CurveVersionLabel.Final, "Expiry", "Feb", "Price", null);
            manager.SubscribeMetadata(RequestID.Make(5), "CURVE", null, CurveVersionLabel.Final, "Unit", false, null);
            Assert.Equal("CURVE", manager.SubscribeMetadata(RequestID.Make(6), "CURVE", null, CurveVersionLabel.Final, "symbol", false, null).Value);

            await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new UpdateValue(12.5), updates[1]);
            Assert.Equal(new UpdateValue(13.0), updates[2]);
            Assert.Equal(new UpdateValue("Unknown field 'Nope'.", ReturnCode.Error), updates[3]);
            Assert.Equal(new UpdateValue("Invalid index column.", ReturnCode.Error), updates[4]);
            Assert.Equal(new UpdateValue("USD/MWh"), updates[5]);
            Assert.Equal(1, table.TablesAsked);
        }

        [Fact]
        public async Task ATableThatFailsToLoadGivesEveryCellItsError()
        {
            var table = new TableStandIn { Failed = true };
            using var manager = new CurveTableSubscriptionManager(table);
            var errors = new TaskCompletionSource<(RequestID[], UpdateValue)>();
            manager.NewUpdates += (IEnumerable<RequestID> ids, in UpdateValue value) => { if (ids.Any()) errors.TrySetResult((ids.ToArray(), value)); };

            manager.Subscribe(RequestID.Make(1), "CURVE", null, CurveVersionLabel.Final, "Tenor", "Feb", "Price", null);

            var (ids, error) = await errors.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { 1 }, ids.Select(i => i.ID));
            Assert.Equal(new UpdateValue("no such curve", ReturnCode.Error), error);
        }

        /// <summary>One curve table with a "Tenor" index and a "Price" column.</summary>
        private sealed class TableStandIn : LiveTableFacet, LiveTable, IndexedTableAccessor, LiveTableIndex
        {
            private readonly Dictionary<string, double> _prices = new() { ["Feb"] = 12.5, ["Mar"] = 13.0 };
            public int TablesAsked;
            public bool Failed;

            public T AsFacet<T>() where T : class, MarketConnection => this as T;
            public bool IsDisposed => false;
            public void Dispose() { }

            public LiveTable GetTable(SymbolEntity symbol, DateTime? date, CurveVersionLabel curveVersion, bool expandMetadataToColumns, EmptyTenorsFilter? emptyTenorsFilter = null)
            {
                TablesAsked++;
                return this;
            }

            public event Action TableChanged { add { } remove { } }
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public SynchronizationStatus Status => Failed ? SynchronizationStatus.Failed : SynchronizationStatus.Stable;
            public string ErrorMessage => Failed ? "no such curve" : null;
            public ReadOnlyMap<string, object> Metadata { get; } = new(new[] { new KeyValuePair<string, object>("Unit", "USD/MWh") });

            public IndexedTableAccessor GetIndexedAccessor(string indexColumn) => indexColumn == "Tenor" ? this : null;
            public object ParseKey(string serializedKey) => serializedKey;
            public bool TryGetIndex(string fieldName, out LiveTableIndex index)
            {
                index = fieldName == "Price" ? this : null;
                return index != null;
            }
            public bool TryGetSlow(object key, out object value)
            {
                var found = _prices.TryGetValue((string)key, out var price);
                value = price;
                return found;
            }

            public int Rows => throw new NotSupportedException();
            public int Columns => throw new NotSupportedException();
            public object GetRowKey(int row) => throw new NotSupportedException();
            public object GetValue(int row) => throw new NotSupportedException();
            public bool ContainsColumn(string columnIndex) => throw new NotSupportedException();
            public string GetColumnName(int columnIndex) => throw new NotSupportedException();
            public Type GetColumnType(int columnIndex) => throw new NotSupportedException();
            public int? GetColumnPrecision(int columnIndex) => throw new NotSupportedException();
            public int? GetColumnKey(int columnIndex) => throw new NotSupportedException();
            public TableColumnKind GetColumnKind(int columnIndex) => throw new NotSupportedException();
            public TableColumnInfo GetColumnInfo(int columnIndex) => throw new NotSupportedException();
            public bool TryGetColumnInfo(string columnName, out TableColumnInfo columnInfo) => throw new NotSupportedException();
            public T Get<T>(int row, int columnIndex) => throw new NotSupportedException();
            public object GetSlow(int row, int columnIndex) => throw new NotSupportedException();
            public bool TryGetSlow(object key, string columnName, out object value) => throw new NotSupportedException();
        }
    }
}
