/*
 * Keeps one underlier's quotes available by month through a live query, and is shared by reference
 * count. The constructor starts the query and builds month indices that sort rows by expiration
 * date. Callers therefore address contracts by month, and row updates are translated back to
 * months in Changed events. A one-shot timer, posted to the constructing thread's synchronization
 * context, checks every ten seconds whether the hourly refresh is due. When it is, a replacement
 * query is started and swapped in once it first reports a list change, and Dispose tears
 * everything down only when the last reference is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.ComponentModel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    partial class CountedQuoteChain: QuoteChain
    {
        /// <summary>
        /// Row type held by the live query; each value may be null.
        /// </summary>
        private class Quote
        {
            public Date? ExpirationDate { get; set; }
            public string? ContractName { get; set; }
            public double? Last { get; set; }
            public double? PrevPrice { get; set; }
            public double? MostRecentValue { get; set; }
            public double? Open { get; set; }
            public double? High { get; set; }
            public double? Low { get; set; }
            public double? Close { get; set; }
            /// <summary>
            /// Null when either High or Low is null; for High 10 and Low 8 it yields 9.
            /// </summary>
            public double? MidPoint => (High + Low) / 2;
            public long? Volume { get; set; }
            public long? OpenInterest { get; set; }
        }

        /// <summary>
        /// Pairs each exposed field with a reader over Quote; a reader's return type must match the
        /// field's T, because Get casts it to Func&lt;Quote, T&gt;.
        /// </summary>
        private static readonly (Field, Delegate)[] __fieldsAndReaders =
        {
            ((Field) FutureFields.ExpirationDate, (Func<Quote, Date?>) ((quote) => quote.ExpirationDate)),
            (new CustomField<string>(nameof(Quote.ContractName), FieldDataType.String, "Contract name"), (Func<Quote, string?>) ((quote) => quote.ContractName)),
            (SpecialFields.Legacy.Last, (Func<Quote, double?>) ((quote) => quote.Last)),
            (SpecialFields.Legacy.PrevLast, (Func<Quote, double?>) ((quote) => quote.PrevPrice)),
            (SpecialFields.Legacy.MostRecentValue, (Func<Quote, double?>) ((quote) => quote.MostRecentValue)),
            (SpecialFields.Legacy.Open, (Func<Quote, double?>) ((quote) => quote.Open)),
            (SpecialFields.Legacy.High, (Func<Quote, double?>) ((quote) => quote.High)),
            (SpecialFields.Legacy.Low, (Func<Quote, double?>) ((quote) => quote.Low)),
            (SpecialFields.Legacy.Close, (Func<Quote, double?>) ((quote) => quote.Close)),
            (SpecialFields.MidPoint, (Func<Quote, double?>) ((quote) => quote.MidPoint)),
            (SpecialFields.Legacy.Volume, (Func<Quote, long?>) ((quote) => quote.Volume)),
            (SpecialFields.Legacy.OpenInterest, (Func<Quote, long?>) ((quote) => quote.OpenInterest)),
        };

        private static readonly KnownFields? _knownFields = null;
        /// <summary>
        /// Reader lookup keyed by field name, which is how Get resolves the caller's field.
        /// </summary>
        private static readonly ReadOnlyMap<string, Delegate> __fieldReaders = new ReadOnlyMap<string, Delegate>(__fieldsAndReaders.Select((fieldAndReader) => KeyValuePairHelper.From(fieldAndReader.Item1.Name, fieldAndReader.Item2)));
        /// <summary>
        /// Fields in table order, as returned by AvailableFields.
        /// </summary>
        private static readonly ReadOnlyArray<Field> __availableFields = __fieldsAndReaders.Select((fieldAndReader) => fieldAndReader.Item1).ToArray();
        /// <summary>
        /// Refreshes fall just after hour boundaries, offset by up to five minutes at random, while
        /// the timer only polls every ten seconds.
        /// </summary>
        private static readonly TimeSpan _refreshInterval = TimeSpan.FromHours(1);
        private static readonly int _timerInterval = (int) TimeSpan.FromSeconds(10).TotalMilliseconds;
        private static readonly int _refreshRange = (int) TimeSpan.FromMinutes(5).TotalSeconds;

        private readonly AsyncServerConnection _connection;
        private readonly ChainUnderlierEntity _symbol;
        private readonly Action _callOnDispose;
        private readonly SynchronizationContext _context;
        /// <summary>
        /// Query whose rows back every public read; it is replaced when a refresh delivers.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, string, Quote>? _activeQuery;
        /// <summary>
        /// Pending replacement query, null when no refresh is in flight.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, string, Quote>? _newQuery;
        /// <summary>
        /// Maps month to row position, with months ordered by expiration date; _indexToMonth is its
        /// inverse.
        /// </summary>
        private int[] _monthToIndex;
        private int[] _indexToMonth;
        private readonly Random _generator;
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Starts at one for the creator, and each IncrementRefCount needs a matching Dispose.
        /// </summary>
        private int _refCount = 1;
        private DateTime _nextRefreshTime;
        private bool _disposed;

        public CountedQuoteChain(
            AsyncServerConnection connection,
            ChainUnderlierEntity symbol,
            Action callOnDispose)
        {
            connection.ThrowIfNull(nameof(connection));
            symbol.ThrowIfNull(nameof(symbol));
            callOnDispose.ThrowIfNull(nameof(callOnDispose));

            _connection = connection;
            _symbol = symbol;
            _callOnDispose = callOnDispose;
            // Captured so timer callbacks, which run on thread-pool threads, are posted back to
            // this context.
            _context = SynchronizationContext.Current!;
            _activeQuery = MakeQuery();
            _activeQuery.ListChanged += OnListChanged;
            _activeQuery.PropertyChanged += OnPropertyChanged;
            RebuildIndices();
            _generator = new Random();
            // A period of -1 makes the timer fire once; OnRefreshTimerTick re-arms it after each
            // tick.
            _refreshTimer = new Timer(_ => _context.SafePost(OnRefreshTimerTick, null), null, _timerInterval, -1);
            _nextRefreshTime = GetNextRefreshTime(DateTime.UtcNow);
        }

        public event EventHandler<QuoteChainChangedEventArgs>? Changed;
        public event PropertyChangedEventHandler? PropertyChanged;

        public int NumberOfMonths => _activeQuery!.Count;

        public Field<double?> DefaultField => SpecialFields.Legacy.MostRecentValue;

        public IEnumerable<Field> AvailableFields => __availableFields;

        public string GetContractName(int month)
        {
            if (month < 0 || month >= _activeQuery!.Count)
                throw new ArgumentOutOfRangeException(nameof(month));

            // Months are expiration-ordered, so month 0 is the row with the earliest expiration
            // date.
            var quoteIndex = _monthToIndex[month];

            return _activeQuery[quoteIndex].ContractName!;
        }

        public T Get<T>(Field<T> field, int month)
        {
            if (month < 0 || month >= _activeQuery!.Count)
                throw new ArgumentOutOfRangeException(nameof(month));

            // Lookup is by name only, so any Field with a matching name is accepted.
            if (!__fieldReaders.TryGetValue(field.Name, out var reader))
                throw new InvalidOperationException("Unknown field: " + (field?.Name ?? "null"));

            var quoteIndex = _monthToIndex[month];
            // Throws InvalidCastException when T differs from the reader's return type, for
            // example asking for Volume as double? when its reader returns long?.
            var accessor = (Func<Quote, T>) reader;

            return accessor(_activeQuery[quoteIndex]);
        }

        public SynchronizationStatus Status => _activeQuery!.DownloadStatus.ToSynchronizationStatus();

        public string ErrorMessage => _activeQuery!.ErrorDescription.ToStringSafe();

        public void IncrementRefCount()
        {
            _refCount += 1;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Only releasing the last reference tears down; earlier calls just decrement.
            if (--_refCount == 0)
            {
                Changed = null;
                PropertyChanged = null;
                _activeQuery!.ListChanged -= OnListChanged;
                _activeQuery.PropertyChanged -= OnPropertyChanged;
                _activeQuery.Dispose();

                if (_newQuery != null)
                {
                    _newQuery.ListChanged -= OnNewQueryChanged;
                    _newQuery.Dispose();
                }

                _refreshTimer.Dispose();
                // Runs the owner's callback once, after the queries and timer are released.
                _callOnDispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Maps each TradingSession value onto the connection library's TradeSession; any other
        /// value throws ArgumentException.
        /// </summary>
        private static Ellevo.Connectivity.IpcClient.TradeSession ConvertSession(TradingSession session)
        {
            switch (session)
            {
                case TradingSession.Regular: return Ellevo.Connectivity.IpcClient.TradeSession.Regular;
                case TradingSession.Extended: return Ellevo.Connectivity.IpcClient.TradeSession.Extended;
                case TradingSession.Curb: return Ellevo.Connectivity.IpcClient.TradeSession.Curb;
                default: throw new ArgumentException("Unknown trading session.", nameof(session));
            }
        }

        /// <summary>
        /// With rows expiring Mar, Jan, Feb, _monthToIndex becomes [1, 2, 0] and _indexToMonth
        /// becomes [2, 0, 1], so row 0 is month 2; null expiration dates sort before any date.
        /// </summary>
        private void RebuildIndices()
        {
            _monthToIndex = _activeQuery!
                .Select((quote, index) => (ExpirationDate: quote.ExpirationDate, Index: index))
                .OrderBy(x => x.ExpirationDate)
                .Select(x => x.Index)
                .ToArray();
            _indexToMonth = _monthToIndex
                .Select((index, month) => (Index: index, Month: month))
                .OrderBy(x => x.Index)
                .Select(x => x.Month)
                .ToArray();
        }

        private string GetFormulaForField<T>(Expression<Func<T>> memberExpression)
        {
            // Builds the field formula through the underlier, using PriceCode.SmartUsingNbbo.
            return _symbol.GetFormulaForField(memberExpression, PriceCode.SmartUsingNbbo);
        }

        private void OnRefreshTimerTick(object? state)
        {
            // A tick posted before Dispose can still arrive; it returns without re-arming.
            if (_disposed)
                return;

            var timestamp = DateTime.UtcNow;

            if (_nextRefreshTime <= timestamp)
            {
                RefreshQuery();
                // Scheduled from this tick's time, so the next refresh lands in the following hour
                // window.
                _nextRefreshTime = GetNextRefreshTime(timestamp);
            }

            // Re-armed only after the work finishes, so ticks never overlap.
            _refreshTimer.Change(_timerInterval, -1);
        }

        private void RefreshQuery()
        {
            // A refresh still waiting for its first list change is dropped and started again.
            if (_newQuery != null)
            {
                _newQuery.ListChanged -= OnNewQueryChanged;
                _newQuery.Dispose();
            }

            _newQuery = MakeQuery();
            _newQuery.ListChanged += OnNewQueryChanged;
        }

        private DateTime GetNextRefreshTime(DateTime dt)
        {
            // For example, at 10:20 UTC, Ceil to one hour gives 11:00, and Next(300) returning 137
            // makes it 11:02:17; Next yields 0 to 299 seconds.
            return dt.Ceil(_refreshInterval) + TimeSpan.FromSeconds(_generator.Next(_refreshRange));
        }

        private void OnListChanged(object sender, ListChangedEventArgs args)
        {
            // A single-row change maps the row to its month; any other change can reorder rows, so
            // indices are rebuilt and a Reset is sent.
            if (args.ListChangedType == ListChangedType.ItemChanged)
            {
                var month = _indexToMonth[args.NewIndex];

                Changed?.Invoke(this, new QuoteChainChangedEventArgs(QuoteChainChangedType.Updated, month));
            }
            else
            {
                RebuildIndices();
                Changed?.Invoke(this, QuoteChainChangedEventArgs.Reset);
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Translates query property names to this chain's own; other names are ignored.
            switch (args.PropertyName)
            {
                case null:
                    PropertyChanged?.RaiseAllPropertiesChanged(this);
                    break;
                case nameof(LiveCollectionQueryResult<KnownFields, string, Quote>.DownloadStatus):
                    PropertyChanged?.Invoke(this, nameof(Status));
                    break;
                case nameof(LiveCollectionQueryResult<KnownFields, string, Quote>.ErrorDescription):
                    PropertyChanged?.Invoke(this, nameof(ErrorMessage));
                    break;
            }
        }

        private void OnNewQueryChanged(object sender, ListChangedEventArgs args)
        {
            // The first list change of any kind triggers the swap, and removing the handler here
            // keeps it to one swap.
            _newQuery!.ListChanged -= OnNewQueryChanged;

            _activeQuery!.ListChanged -= OnListChanged;
            _activeQuery.PropertyChanged -= OnPropertyChanged;
            _activeQuery.Dispose();
            _activeQuery = _newQuery;
            _newQuery = null;
            _activeQuery.ListChanged += OnListChanged;
            _activeQuery.PropertyChanged += OnPropertyChanged;
            // Indices must be rebuilt before Reset, because listeners will read months from the
            // new rows.
            RebuildIndices();

            Changed?.Invoke(this, QuoteChainChangedEventArgs.Reset);
            // Status and ErrorMessage now come from the new query, so all properties are reported
            // changed.
            PropertyChanged?.RaiseAllPropertiesChanged(this);
        }
    }
}
