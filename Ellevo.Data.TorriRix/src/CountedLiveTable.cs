/*
 * Subscribes to a server-side live table filtered to one symbol and exposes it as a
 * reference-counted LiveTable with a constant Symbol column added before the server's columns. The
 * constructor builds the row filter, advises the table and hooks its change and status events.
 * Each TableChanged rebuilds the row-key and value getters, the column snapshot and the key-to-row
 * map; until the first one, column lookups throw or report nothing. Combined column numbering puts
 * the custom columns first and shifts storage columns by their count. When the reference count
 * reaches zero, OnReleased unhooks the events and disposes the subscription.
 */
namespace Ellevo.Data.TorriRix
{
  using Ellevo.Connectivity.IpcClient;
  using QuadeRex;
  using QuadeRex.Collections;
  using QuadeRex.Diagnostics;
  using QuadeRex.Functional;
  using QuadeRex.Text;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Globalization;
  using System.Linq;
  using System.Linq.Expressions;
  using static Ellevo.Connectivity.IpcClient.PredicateUtils;
  using static Ellevo.Data.TorriRix.Helpers;

  /// <summary>
  /// Reference counting comes from the base class, which receives callOnDispose and
  /// releasingCallback and calls OnReleased when the count reaches zero.
  /// </summary>
  internal class CountedLiveTable : RefCountedImpl, LiveTable, WithSynchronizationStatus, INotifyPropertyChanged, IDisposable
  {
    public CountedLiveTable
      (
        AsyncServerConnection connection,
        SymbolEntity symbol,
        DateTime? date,
        CurveVersionLabel curveVersion,
        bool expandMetadataToColumns,
        EmptyTenorsFilter? emptyTenors,
        Action callOnDispose,
        ReleasingCallback releasingCallback = null
      )
      : base (callOnDispose, releasingCallback)
    {
      ExceptionHelpers.ThrowIfNull (connection, nameof(connection));
      ExceptionHelpers.ThrowIfNull (symbol, nameof(symbol));

      _symbol = symbol;
      // Copied into a local so the predicates below compare PriceSymbol with this string value.
      var symbolName = _symbol.Expression;

      // A single custom column, Symbol, whose value is the symbol expression for every row; it
      // takes combined column index 0.
      _customColumns = new []
                       {
                         // IpcClient takes care of 'Symbol' column, but we have to prepend it to the list
                         (new ColumnInfo (SymbolColumnName, typeof (string), key: null, precision: null, isMetadata: false, isIndex: true), (object) _symbol.Expression),
                       };

      Expression<Func<KnownFields, bool>> pred;

      // IncludeEmptyTenors is filtered only when emptyTenors is set and not Default, and DgVersion
      // only when a date is given, formatted with the invariant culture. For example, no date and
      // a Default filter leave only the PriceSymbol test.
      if (date == null && (emptyTenors == null || emptyTenors == EmptyTenorsFilter.Default))
        pred = row => row.PriceSymbol == symbolName;
      else if (date == null)
        pred = row => row.PriceSymbol == symbolName && row.IncludeEmptyTenors == emptyTenors;
      else if (emptyTenors == null || emptyTenors == EmptyTenorsFilter.Default)
        pred = row => row.PriceSymbol == symbolName && row.DgVersion == date.Value.ToString (CultureInfo.InvariantCulture);
      else
        pred = row => row.PriceSymbol == symbolName && row.IncludeEmptyTenors == emptyTenors && row.DgVersion == date.Value.ToString (CultureInfo.InvariantCulture);

      // NOTE
      // For FINAL label (null), Publish pushes to Symbols without CurveVersion.
      // But if we ever wanted to get output with some particular version we would also want
      // to filter by version here.
      // But we should do that only if asking explicitly for a non-final version. 
      if (!curveVersion.IsFinal)
      {
        // Only a non-final curve version adds a CurveVersion equality test, joined to the earlier
        // predicate with And.
        Expression<Func<KnownFields, bool>> eqPred = row => row.CurveVersion == curveVersion.Name;
        pred = pred.And(eqPred);
      }

      _table = connection.AdviseTable (pred, expandMetadataToColumns: expandMetadataToColumns);
      _table.TableChanged += OnTableChanged;

      // Status changes from the table reach this object's PropertyChanged through OnStatusChanged.
      _status = new DownloadStatusWrapper (_table);
      _status.PropertyChanged += OnStatusChanged;
    }

    /// <summary>
    /// Falls back to an empty map and zero rows while the table has no result yet.
    /// </summary>
    public ReadOnlyMap<string, object> Metadata => _table.Result?.Metadata ?? EmptyReadOnlyMap<string, object>.Instance;
    public int Rows => _table.Result?.Count ?? 0;
    /// <summary>
    /// Zero until the first TableChanged sets _columns; after that the custom columns are counted
    /// too, so one custom column plus 5 storage columns gives 6.
    /// </summary>
    public int Columns => _columns == null ? 0 : _customColumns.Length + _columns.Length;

    public SynchronizationStatus Status => ((IDownloadStatus) _table).DownloadStatus.ToSynchronizationStatus();
    public String ErrorMessage => ((IDownloadStatus) _table).ErrorDescription.ToStringSafe ();

    /// <summary>
    /// Before loading this returns false rather than throwing like the other lookups; names match
    /// with ordinal, case-sensitive comparison.
    /// </summary>
    public bool         ContainsColumn (String columnName)
    {
      if (columnName == null)
        throw new ArgumentNullException (nameof(columnName));

      if (_columns != null)
        return TryGetCustomColumn (columnName, out var _).HasValue || TryGetColumn(columnName, out var _).HasValue;

      return false;
    }

    /// <summary>
    /// Both getters return null until the table has changed at least once, and also when the result
    /// has no key columns or no column named "value".
    /// </summary>
    public Object           GetRowKey    (int  row)                                 =>
      _rowKeyGetter?.Invoke (row);

    public Object           GetValue     (Int32 row)                                =>
      _valueGetter?.Invoke (row);

    public string           GetColumnName      (Int32 columnIndex)                  =>
      GetColumnInfo (columnIndex)?.Name;

    public Type             GetColumnType      (Int32 columnIndex)                  =>
      GetColumnInfo (columnIndex)?.Type;

    public int?             GetColumnPrecision (Int32 columnIndex)                  =>
      GetColumnInfo (columnIndex)?.Precision;

    public int?             GetColumnKey       (Int32 columnIndex)                  =>
      GetColumnInfo (columnIndex)?.Key;

    public TableColumnKind  GetColumnKind      (Int32 columnIndex)                  =>
      GetTableColumnKind (GetColumnInfo (columnIndex));

    /// <summary>
    /// A negative index throws before the load check. Custom columns come first, so with one custom
    /// column index 3 resolves to _columns[2]; an index past the end throws.
    /// </summary>
    private ColumnInfo GetColumnInfo (Int32 columnIndex)
    {
      if (columnIndex < 0)
        throw new IndexOutOfRangeException ("Invalid columnIndex value.");

      CheckLoaded ();

      if (columnIndex < _customColumns.Length)
        return _customColumns [columnIndex].info;

      columnIndex -= _customColumns.Length;
      if (columnIndex >= _columns.Length)
        throw new IndexOutOfRangeException ("Invalid columnIndex value.");

      return _columns [columnIndex];
    }

    /// <summary>
    /// Returns the combined index, adding the custom column count to a storage column position.
    /// </summary>
    private int? TryGetColumnInfoIndex (string columnName, out ColumnInfo columnInfo)
    {
      if (columnName == null)
        throw new ArgumentNullException (nameof (columnName));

      CheckLoaded ();

      var i = TryGetCustomColumn (columnName, out var customColInfo);
      if (i != null) {
        columnInfo = customColInfo.info;
        return i.Value;
      }

      i = TryGetColumn (columnName, out columnInfo);
      return i == null ? default(int?) : _customColumns.Length + i.Value;
    }

    /// <summary>
    /// Returns the position in _customColumns along with its info and constant value; on no match
    /// the out tuple is default and the result null.
    /// </summary>
    private int?       TryGetCustomColumn (string columnName, out (ColumnInfo info, object value) info)
    {
      for (var i = 0; i < _customColumns.Length; i++)
      {
        var (colInfo,  value) = _customColumns [i];

        if (String.Equals (columnName, colInfo.Name))
        {
          info = (info : colInfo, value);
          return i;
        }
      }

      info = default;
      return default;
    }

    /// <summary>
    /// Reads _columns directly, so callers must run CheckLoaded first.
    /// </summary>
    private int? TryGetColumn (string columnName, out ColumnInfo info)
    {
      for (var i = 0; i < _columns.Length; i++)
      {
        var colInfo = _columns [i];

        if (String.Equals (columnName, colInfo.Name))
        {
          info = colInfo;
          return i;
        }
      }

      info = default;
      return default;
    }

    /// <summary>
    /// _columns stays null until OnTableChanged runs with a non-null result.
    /// </summary>
    private void CheckLoaded ()
    {
      if (_columns == null)
        throw new InvalidOperationException ("Table is not loaded.");
    }

    /// <summary>
    /// The explicit interface version returns combined index, name, type, precision, key, kind and
    /// index flag in one TableColumnInfo.
    /// </summary>
    TableColumnInfo LiveTable.GetColumnInfo (int columnIndex)
    {
      CheckLoaded ();
      return MakeTableColumnInfo (columnIndex, GetColumnInfo (columnIndex));
    }

    bool LiveTable.TryGetColumnInfo (string columnName, out TableColumnInfo tableColumnInfo)
    {
      var i = TryGetColumnInfoIndex (columnName, out var columnInfo);
      if (i != null)
      {
        tableColumnInfo = MakeTableColumnInfo (i.Value, columnInfo);
        return true;
      }

      tableColumnInfo = default;
      return false;
    }

    /// <summary>
    /// A custom column returns its constant value cast to T, whatever the row; other columns go to
    /// the storage with the index shifted back by the custom column count.
    /// </summary>
    public T Get<T>(int row, int columnIndex)
    {
      if (columnIndex < 0)
        throw new ArgumentOutOfRangeException (nameof (columnIndex));

      CheckLoaded ();

      if (columnIndex < _customColumns.Length)
      {
        var (_, value) = _customColumns [columnIndex];
        return (T)value;
      }

      columnIndex -= _customColumns.Length;

      return _table.Result.Get<T>(row, columnIndex);
    }

    public object GetSlow(int row, int columnIndex)
    {
      if (columnIndex < 0)
        throw new ArgumentOutOfRangeException (nameof (columnIndex));

      CheckLoaded ();

      if (columnIndex < _customColumns.Length)
      {
        var (_, value) = _customColumns [columnIndex];
        return value;
      }

      columnIndex -= _customColumns.Length;

      return _table.Result.GetSlow (row, columnIndex);
    }

    /// <summary>
    /// Custom columns are matched by name first; any other name is handed to the storage's own name
    /// lookup.
    /// </summary>
    public object GetSlow(int row, string columnName)
    {
      ExceptionHelpers.ThrowIfNull (columnName, nameof(columnName));
      ExceptionHelpers.ThrowIfNegative (row, nameof(row));

      CheckLoaded ();

      if (TryGetCustomColumn (columnName, out var msg).HasValue)
        return msg.value;

      return _table.Result.GetSlow (row, columnName);
    }

    /// <summary>
    /// Finds the row through _keyIndexes, rebuilt on each table change, and returns false for
    /// unknown keys or before the first change.
    /// </summary>
    public bool TryGetSlow(object key, string columnName, out object value)
    {
      if (_keyIndexes is { } && _keyIndexes.TryGetValue (key, out var row))
      {
        value = GetSlow (row, columnName);
        return true;
      }
      value = null;
      return false;
    }

    // Called by super when reference count reaches zero.
    protected override void OnReleased()
    {
      // The _disposed flag makes a second release do nothing; subscribers are cleared and handlers
      // removed before the table is disposed.
      if (_disposed)
        return;

      TableChanged    = null;
      PropertyChanged = null;
      _table.TableChanged          -= OnTableChanged;
      _status.PropertyChanged      -= OnStatusChanged;
      ((IDisposable) _table).Dispose();

      _disposed = true;
    }

    public event Action TableChanged;

    /// <summary>
    /// Order matters: the getters are rebuilt first because GetKeyIndexes reads _rowKeyGetter. The
    /// column array is re-snapshotted on each change since metadata expansion can alter the column
    /// set.
    /// </summary>
    private void OnTableChanged()
    {
      (_rowKeyGetter, _valueGetter) = CreateRowGetters (_table.Result);
      _columns = _table.Result?.Columns.ToArray (); // may have change because of expandMetadataToColumns
      _keyIndexes = new ReadOnlyMap<object, int> (GetKeyIndexes (_table.Result));

      TableChanged?.Invoke ();
    }

    public const string SymbolColumnName = "Symbol";

    /// <summary>
    /// Maps a column type to a parser for serialized keys. The numeric parsers return null on bad
    /// input, while the Date, bool and DateTime parsers throw, and dates use the current culture. A
    /// type missing here makes GetIndexedAccessor throw on lookup.
    /// </summary>
    private static readonly Dictionary<Type, Func<string, object>> __typeParsers = new Dictionary<Type, Func<string, object>>
    {
      {typeof(       string),   s => s},
      {typeof(       Date?),    s => Date.Parse (s, CultureInfo.CurrentCulture)},
      {typeof(       bool?),    s => Boolean.Parse (s)},
      {typeof(   DateTime?),    s => DateTime.Parse (s, CultureInfo.CurrentCulture)},
      {typeof(        int?),    s => int.TryParse (s, out var v) ? v : (object) null},
      {typeof(     double?),    s => double.TryParse (s, out var v) ? v : (object) null},
      {typeof(      float?),    s => float.TryParse (s, out var v) ? v : (object) null},
      {typeof(       uint?),    s => uint.TryParse (s, out var v) ? v : (object) null},
      {typeof(      short?),    s => short.TryParse (s, out var v) ? v : (object) null},
      {typeof(     ushort?),    s => ushort.TryParse (s, out var v) ? v : (object) null},
      {typeof(       long?),    s => long.TryParse (s, out var v) ? v : (object) null},
      {typeof(     ulong?),     s => ulong.TryParse (s, out var v) ? v : (object) null},
    };

    /// <summary>
    /// Keyed access for one index column: the key-to-row map it receives decides which keys
    /// resolve, and TryGetIndex hands out per-field indexes sharing that map.
    /// </summary>
    private sealed class Accessor : IndexedTableAccessor
    {
      private readonly TableStorage           _storage;
      private readonly ColumnInfo []         _columns;
      private readonly (ColumnInfo info, object value)[] _customColumns;
      private readonly Func<string, object>   _keyParser;
      private readonly int                    _fieldIndex;

      private ReadOnlyMap<object, int>        _keyToRow;

      public Accessor (TableStorage exposedStorage, (ColumnInfo info, object value )[] customColumns, ColumnInfo [] columns, int columnIndex, Func<string, object> keyParser, ReadOnlyMap<object, int> keyToRow)
      {
        _storage     = exposedStorage;
        _columns     = columns;
        _customColumns = customColumns;
        _keyParser   = keyParser;
        _keyToRow    = keyToRow;
        _fieldIndex  = columnIndex;
      }

      /// <summary>
      /// The row key is the value of the index column in that row.
      /// </summary>
      public object GetRowKey (int row)                            => _storage.GetSlow (row, _fieldIndex);

      public object ParseKey  (string serializedKey)               => _keyParser (serializedKey);

      /// <summary>
      /// Field names match case-insensitively. A custom column yields an index that returns its
      /// constant value for any known key, while a storage column yields an Index reading that
      /// column.
      /// </summary>
      public bool TryGetIndex (string fieldName, out LiveTableIndex tableIndex)
      {
        var customCol = _customColumns.FirstOrNull (c => String.Equals (c.info.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        if (customCol != null)
        {
          tableIndex = new CustomColumnIndex (_keyToRow, customCol.Value.value);
          return true;
        }

        var i = IndexOfColumn (_columns, fieldName);
        if (_columns.IsValidIndex (i))
        {
          tableIndex = new Index (_storage, _keyToRow, i);
          return true;
        }

        tableIndex = null;
        return false;
      }
    }

    /// <summary>
    /// Every key in the map yields the same constant value, since a custom column holds one value
    /// for all rows.
    /// </summary>
    private sealed class CustomColumnIndex : LiveTableIndex
    {
      private readonly ReadOnlyMap<object, int>      _keyToRow;
      private readonly Object                        _value;

      public CustomColumnIndex (ReadOnlyMap<object, int> keyToRow, object value)
      {
        ExceptionHelpers.ThrowIfNull (keyToRow, nameof (keyToRow));
        _keyToRow   = keyToRow;
        _value      = value;
      }

      public bool TryGetSlow (object key, out object value)
      {
        if (_keyToRow.ContainsKey (key))
        {
          value = _value;
          return true;
        }

        value = null;
        return false;
      }
    }

    private sealed class Index : LiveTableIndex
    {
      private readonly TableStorage              _storage;
      private readonly ReadOnlyMap<object, int>  _keyToRow;
      private readonly int                       _columnIndex;

      public Index (TableStorage storage, ReadOnlyMap<object, int> keyToRow, int columnIndex)
      {
        ExceptionHelpers.ThrowIfNull (storage,  nameof (storage));
        ExceptionHelpers.ThrowIfNull (keyToRow, nameof (keyToRow));
        ExceptionHelpers.ThrowIfNegative (columnIndex, nameof (columnIndex));

        _storage      = storage;
        _keyToRow     = keyToRow;
        _columnIndex  = columnIndex;
      }

      /// <summary>
      /// Looks up the row for the key, then reads this index's column from the storage.
      /// </summary>
      public bool TryGetSlow (object key, out object value)
      {
        if (_keyToRow.TryGetValue (key, out var row))
        {
          value = _storage.GetSlow (row, _columnIndex);
          return true;
        }

        value = null;
        return false;
      }
    }

    /// <summary>
    /// Requires Loaded status, a column matched case-insensitively and marked IsIndex; each failure
    /// throws with its own message.
    /// </summary>
    public IndexedTableAccessor GetIndexedAccessor  (string indexColumn)
    {
      if (Status != SynchronizationStatus.Loaded)
        QuadeRex.Diagnostics.ExceptionHelpers.ThrowInvalidOperation (Status == SynchronizationStatus.Loading ? "Table still loading" : "Table loading failed.");

      var colIndex = IndexOfColumn (_columns, indexColumn);

      if (_columns.IsValidIndex (colIndex) == false)
        QuadeRex.Diagnostics.ExceptionHelpers.ThrowArgument ("Unknown column " + indexColumn + ".");


      var column = _columns [colIndex];

      if (column.IsIndex == false)
        QuadeRex.Diagnostics.ExceptionHelpers.ThrowArgument ("'" + indexColumn + "' column can not be used as index.");


      var storage   = _table.Result;
      var keyParser = __typeParsers [column.Type];

      // A Tenor column reuses _keyIndexes, built from the table's row keys, instead of building a
      // map over this column.
      if ("Tenor".Equals (column.Name, StringComparison.OrdinalIgnoreCase))
        return new Accessor (storage, _customColumns, _columns, colIndex, keyParser, _keyIndexes);

      // Maps each value of the index column to its row; with duplicate values the later row wins,
      // so key "A" in rows 0 and 2 maps to 2.
      var keyIndexesLocal = new Dictionary<object, int> ();
      for (var i = 0; i < storage.Count; i++)
      {
        var key = storage.GetSlow (i, colIndex);
        keyIndexesLocal [key] = i;
      }

      return new Accessor (storage, _customColumns, _columns, colIndex, keyParser, new ReadOnlyMap<object, int> (keyIndexesLocal));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnStatusChanged (object sender, PropertyChangedEventArgs args) => PropertyChanged?.Invoke (this, args);

    /// <summary>
    /// Each column's Key gives its position in the row key; key maps position to column index. For
    /// columns [Tenor (key 0), Date (key 1), Value], key is {0: 0, 1: 1} and the key getter returns
    /// a Tuple of Tenor and Date.
    /// </summary>
    private static (Func<int, object> keyGetter, Func<int, object> valueGetter) CreateRowGetters (TableStorage table)
    {
      if (table == null)
        return (null, null);

      var key = new Dictionary<int, int> ();
      var columnIndex = 0;

      foreach (var colInfo in table.Columns)
      {
        _ = colInfo.Key.Apply (index => key [index] = columnIndex);
        columnIndex++;
      }

      // Picks the first column whose trimmed name equals "value", ignoring case. The returned
      // lambda captures columnIndex itself, which holds the matched position when the loop
      // returns.
      Func<int, object> GetValueFunc ()
      {
        columnIndex = 0;
        foreach (var colInfo in table.Columns)
        {
          if ("value".Equals (colInfo.Name.Trim (), StringComparison.OrdinalIgnoreCase))
            return row => table.GetSlow (row, columnIndex);
          columnIndex++;
        }
        return null;
      }

      // Key positions are read as 0, 1 and 2, so the keys must be numbered from zero; one part
      // gives the plain value, two or three give a Tuple.
      switch (key.Count)
      {
        case 0:
          return (null, GetValueFunc ());
        case 1:
          return (row => table.GetSlow (row, key [0]), GetValueFunc ());
        case 2:
          return (row => new Tuple<object, object> (
            table.GetSlow (row, key [0]),
            table.GetSlow (row, key [1])), GetValueFunc ());
        case 3:
          return (row => new Tuple<object, object, object> (
            table.GetSlow (row, key [0]),
            table.GetSlow (row, key [1]),
            table.GetSlow (row, key [2])), GetValueFunc ());
        // More than three key columns throws, which escapes from OnTableChanged.
        default:
          throw new ArgumentException ("Table key has too many components.");
      }
    }

    /// <summary>
    /// Yields nothing when there is no result or no key columns, which leaves an empty map.
    /// </summary>
    private IEnumerable<KeyValuePair<object, int>> GetKeyIndexes (TableStorage table)
    {
      if (table != null && _rowKeyGetter != null)
        for (var i = 0; i < table.Count; i++)
          yield return new KeyValuePair<object, int> (_rowKeyGetter (i), i);
    }

    private static TableColumnInfo MakeTableColumnInfo (int columnIndex, ColumnInfo colInfo) =>
      new TableColumnInfo (columnIndex, colInfo.Name, colInfo.Type, colInfo.Precision, colInfo.Key, GetTableColumnKind (colInfo), colInfo.IsIndex);

    /// <summary>
    /// Only the IsMetadata flag decides the kind.
    /// </summary>
    private static TableColumnKind GetTableColumnKind (ColumnInfo columnInfo)
    {
      if (!columnInfo.IsMetadata)
        return TableColumnKind.Regular;

      return TableColumnKind.Metadata;
    }

    /// <summary>
    /// Case-insensitive, unlike the ordinal lookups used by ContainsColumn and the column info
    /// lookups; returns -1 when no column matches.
    /// </summary>
    private static int                    IndexOfColumn  (ColumnInfo [] columns, string name)
    {
      for (int i = 0; i < columns.Length; i++)
        if (String.Equals (columns [i].Name, name, StringComparison.OrdinalIgnoreCase))
          return i;

      return -1;
    }

    private readonly DownloadStatusWrapper            _status;
    private readonly SymbolEntity                     _symbol;

    private Func<int, object>                         _rowKeyGetter;
    private Func<int, object>                         _valueGetter;
    /// <summary>
    /// Null until loaded; CheckLoaded and the column accessors rely on this.
    /// </summary>
    private ColumnInfo []                            _columns;
    private readonly (ColumnInfo info, object value)[] _customColumns;
    private ReadOnlyMap<object, int>                  _keyIndexes;
    private bool _disposed;
    private readonly TableQueryResult _table;
  }
}
