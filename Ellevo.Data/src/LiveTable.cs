/*
 * Defines an observable, disposable table read by row and column index, with per-column metadata,
 * typed and untyped cell reads, and keyed lookups. LiveTableFacet creates tables for a symbol,
 * date and curve version; IndexedTableAccessor turns one column into a key space whose
 * LiveTableIndex entries are read by key.
 */
using System;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Observable table
    /// </summary>
    public interface LiveTable : WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Raised when the table changes, so readers re-query Rows, Columns and cells afterwards.
        /// </summary>
        event Action TableChanged;
        ReadOnlyMap<string, object> Metadata { get; }
        int Rows { get; }
        int Columns { get; }
        object GetRowKey(int row);
        object GetValue(int row);
        bool ContainsColumn(string columnIndex);
        string GetColumnName(int columnIndex);
        Type GetColumnType(int columnIndex);
        int? GetColumnPrecision(int columnIndex);
        int? GetColumnKey(int columnIndex);
        TableColumnKind GetColumnKind(int columnIndex);
        TableColumnInfo GetColumnInfo(int columnIndex);
        bool TryGetColumnInfo(string columnName, out TableColumnInfo columnInfo);
        T Get<T>(int row, int columnIndex);
        object GetSlow(int row, int columnIndex);
        bool TryGetSlow(object key, string columnName, out object value);
        IndexedTableAccessor GetIndexedAccessor(string indexColumn);
    }

    /// <summary>
    /// A facet that provides live tables
    /// </summary>
    public interface LiveTableFacet : MarketConnection
    {
        /// <summary>
        /// emptyTenorsFilter is optional and defaults to null.
        /// </summary>
        LiveTable GetTable(SymbolEntity symbol, DateTime? date, CurveVersionLabel curveVersion, bool expandMetadataToColumns, Ellevo.Connectivity.IpcClient.EmptyTenorsFilter? emptyTenorsFilter = null);
    }

    /// <summary>
    /// Access to a table through an index column
    /// </summary>
    public interface IndexedTableAccessor
    {
        /// <summary>
        /// Parses a string key into an object key, the type LiveTableIndex.TryGetSlow takes.
        /// </summary>
        object ParseKey(string serializedKey);
        bool TryGetIndex(string fieldName, out LiveTableIndex index);
        object GetRowKey(int row);
    }

    public interface LiveTableIndex
    {
        bool TryGetSlow(object key, out object value);
    }
}
