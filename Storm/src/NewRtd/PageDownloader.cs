/*
 * Downloads history pages for a symbol and date range, batching the fields that share a symbol and
 * range into one server query. DownloadPage sends ranges that start before the current UTC year to
 * a static query and all later ranges to a live query. Both paths use one generic method that
 * joins or creates a delayed pending request and then awaits its shared result. Each page key has
 * a use counter that owns the query response, so the response is disposed when ReleaseResource
 * brings the count to zero. Refresh walks the same counters to re-query a symbol's responses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using Storm.DataSource;

namespace Storm.NewRtd;

using KnownFields = Ellevo.Connectivity.IpcClient.KnownFields;

/// <summary>
/// One shared daily downloader, reused by every daily page storage through PageStorageHolder.
/// </summary>
static class PageDownloaderHolder
{
    public static PageDownloader DailyPageDownloader { get; } = new DailyPageDownloader();
}

abstract class PageDownloader
{
    /// <summary>
    /// For each page key, the number of downloads using it and the query response to dispose when
    /// none remain.
    /// </summary>
    readonly Dictionary<PageKey, DisposableCounter> _requestCounters = new();
    /// <summary>
    /// Requests not yet sent, keyed by range; static and live are held in separate collections
    /// because their delayed results have different response types.
    /// </summary>
    readonly PageResponseCollection<Delayed<AsyncQueryResultProxy<KnownFields, FieldValues>, List<FieldKey>>> _staticPendingRequests = new();
    readonly PageResponseCollection<Delayed<ILiveCollectionQueryResult<FieldValues>, List<FieldKey>>> _livePendingRequests = new();

    protected PageDownloader() { }

    protected abstract AggregationType AggregationType { get; }
    protected abstract string FallBackHistoricKeyField { get; }

    protected abstract AsyncQueryResultProxy<KnownFields, FieldValues> MakeRequest(AsyncServerConnection connection, RequestKey requestKey, IEnumerable<CustomField> fields, string keyField);

    protected abstract ILiveCollectionQueryResult<FieldValues> MakeLiveRequest(AsyncServerConnection connection, RequestKey requestKey, IEnumerable<CustomField> fields, string keyField);

    /// <summary>
    /// Delay given to each new pending request before its query is sent.
    /// </summary>
    private static readonly TimeSpan __timeout = TimeSpan.FromSeconds(0.5);

    public void Refresh(string symbol)
    {
        TraceExt.TraceInfo(nameof(PageDownloader), $"Refreshing all resources for: {symbol}");
        // Only counters whose response already exists and implements IRefreshableQueryResponse are
        // refreshed; a counter still waiting for its request has no resource yet.
        foreach (var (k, v) in _requestCounters)
        {
            if (k.Sub.Symbol == symbol && v.Resource is IRefreshableQueryResponse response)
                response.Refresh();
        }
    }

    public Task<IHistoryPage<T>> DownloadPage<T>(IHistoryPageStorage<T> storage, PageKey pageKey, RequestKey key, FieldKey field)
    {
        // If the current UTC year is Y, a range starting in Y-1 is downloaded as a static page and
        // one starting in Y as a live page.
        if (key.From.Year < DateTime.UtcNow.Year)
        {
            // this is a dated page.
            return DownloadStaticPage(storage, pageKey, key, field);
        }
        // this is a live page.
        return DownloadLivePage(storage, pageKey, key, field);
    }

    /// <summary>
    /// A key without a counter is ignored; at zero the counter disposes its resource and is
    /// dropped, so a later download for that key starts a new counter.
    /// </summary>
    public void ReleaseResource(PageKey pageKey)
    {
        if (_requestCounters.TryGetValue(pageKey, out var resource))
        {
            if (resource.Dec() == 0)
                _requestCounters.Remove(pageKey);
        }
    }

    sealed class DisposableCounter
    {
        int _usingCount;
        IDisposable? _disposable;

        public object? Resource => _disposable;

        public void SetResource(IDisposable res)
        {
            _disposable = res;
        }
        public void Inc() => _usingCount++;
        /// <summary>
        /// The resource is still null if the delayed request has not run yet, in which case
        /// reaching zero disposes nothing.
        /// </summary>
        public int Dec()
        {
            if (--_usingCount == 0)
                _disposable?.Dispose();
            return _usingCount;
        }
    }

    class RefCounter
    {
        public int RefCount { get; set; }
    }

    /// <summary>
    /// Resolves the key field, connection and the symbol's custom fields, joins or creates the
    /// pending request for the range, counts one use of the page key, then awaits the shared
    /// response and wraps it in a DailyPage reading this field's column.
    /// </summary>
    public async Task<IHistoryPage<T>> DownloadPage<T, R>(IHistoryPageStorage<T> storage, PageKey pageKey, RequestKey key, FieldKey field, PageResponseCollection<Delayed<R, List<FieldKey>>> pending
        , Func<AsyncServerConnection, RequestKey, IEnumerable<CustomField>, string, R> downloader)
        where R : class, INotifyCollectionChanged, IReadOnlyList<FieldValues>, IDownloadStatus
    {
        // The symbol's configured historic key is used when present, otherwise the subclass
        // fallback.
        string keyField = (await StormCustomFields.GetHistoricKey(key.RequestSpec.Symbol, AggregationType)).Key ?? FallBackHistoricKeyField;
        var connection = await DataSourceManager.Instance.GetConnection();

        var customFields = await StormCustomFields.GetFieldsBySymbol(key.RequestSpec.Symbol, AggregationType);

        PageResponseCollection<Delayed<R, List<FieldKey>>>.Item requestInfo;
        if (pending.TryGet(key, out requestInfo))
        {
            requestInfo.RegisterField(field);
            // Another page with the same symbol and range is still pending, so this field joins
            // that request and Reset is called on its delayed requester instead of sending a
            // second query.
            requestInfo.Value.Reset();
        }
        else
        {
            // When the delay expires the factory first leaves the pending collection, so later
            // callers start a new request, then queries with every field registered so far.
            var requester = new Delayed<R, List<FieldKey>>(fields =>
            {
                pending.Remove(key);
                var response = downloader(connection.IpcConnection, key
                    , requestInfo.RequestFields.Select(f => f.AsCustomField()), keyField);
                // A disposable response goes to the counter of the page key that created the
                // request; if that counter is already gone, the response is disposed at once.
                if (response is IDisposable disposable)
                {
                    if (_requestCounters.TryGetValue(pageKey, out var resource))
                    {
                        resource.SetResource(disposable);
                    }
                    else
                    {
                        disposable.Dispose();
                    }
                }
                return response;
            }, [], in __timeout);
            requestInfo = pending.Add(key, requester, customFields);
            requestInfo.RegisterField(field);
        }

        // The counter exists before the await so the factory can find it, and each call adds one
        // use to match one later ReleaseResource.
        if (!_requestCounters.TryGetValue(pageKey, out var counter))
        {
            counter = new DisposableCounter();
            _requestCounters.Add(pageKey, counter);
        }
        counter.Inc();

        var result = await requestInfo.Value.GetResult();
        // Each page built on a shared response takes its own reference when the response is
        // reference counted.
        if (result is IRefCounted counted)
        {
            counted.IncrementRefCount();
        }

        // The column index is the field's registration order, e.g. fields A then B on one request
        // give B index 1.
        var fieldIndex = requestInfo.IndexOf(field);
        return new DailyPage<T, R>(storage, pageKey, result, field.Key, fieldIndex, key.From, key.To);
    }
    
    
    public Task<IHistoryPage<T>> DownloadLivePage<T>(IHistoryPageStorage<T> storage, PageKey pageKey, RequestKey key, FieldKey field)
    {
        return DownloadPage(storage, pageKey, key, field, _livePendingRequests, MakeLiveRequest);
    }

    public Task<IHistoryPage<T>> DownloadStaticPage<T>(IHistoryPageStorage<T> storage, PageKey pageKey, RequestKey key, FieldKey field)
    {
        return DownloadPage(storage, pageKey, key, field, _staticPendingRequests, MakeRequest);
    }

    /// <summary>
    /// Pending requests keyed by RequestKey, each holding its delayed value, registered fields and
    /// weight-field pairing.
    /// </summary>
    public class PageResponseCollection<T>
    {
        public Item Add(RequestKey requestKey, T value, StormFieldsCollection customFields)
        {
            // Pairs each custom field with the field in the same collection whose key equals its
            // WeightFieldKey, or null if no field matches.
            var fieldInfo = new (FieldKey Field, FieldKey? WeightKey)[customFields.Count];
            for (int i = 0; i < fieldInfo.Length; i++)
            {
                var field = customFields[i];
                var weightKey = FindField(customFields, field.WeightFieldKey);
                fieldInfo[i] = (field, weightKey);
            }
            var item = new Item()
            {
                Value = value,
                FieldInfos = fieldInfo
            };
            _requests.Add(requestKey, item);
            return item;
        }

        public bool Remove(RequestKey requestKey)
        {
            return _requests.Remove(requestKey);
        }

        public bool TryGet(RequestKey requestKey, out Item item)
        {
            return _requests.TryGetValue(requestKey, out item!);
        }

        internal static FieldKey? FindField(StormFieldsCollection fields, string weightKey)
        {
            foreach (var spec in fields)
            {
                if (spec.Key == weightKey)
                    return (FieldKey)spec;
            }
            return null;
        }

        public sealed class Item
        {
            public T Value { get; init; }

            public (FieldKey fieldSpec, FieldKey? weightFieldKey)[] FieldInfos { get; init; }

            /// <summary>
            /// Keeps RequestFields free of duplicates, so a field's index stays the same when it
            /// registers again.
            /// </summary>
            public void RegisterField(in FieldKey field)
            {
                if (!RequestFields.Contains(field))
                    RequestFields.Add(field);
            }

            // Throws if field not found.
            public int IndexOf(FieldKey field)
            {
                for (int i = 0; i < FieldInfos.Length; i++)
                {
                    if (RequestFields[i] == field)
                        return i;
                }
                ExceptionHelpers.ThrowArgument("Field not registered.");
                return -1;
            }

            public List<FieldKey> RequestFields { get; } = new();
        }

        readonly Dictionary<RequestKey, Item> _requests = new Dictionary<RequestKey, Item>();
    }
}

/// <summary>
/// One storage per page type T, all on the single daily downloader, so requests for different T
/// with the same range share one pending query.
/// </summary>
static class PageStorageHolder<T>
{
    public static IHistoryPageStorage<T> DailyHistoryPageStorage { get; } = new DailyHistoryPageStorage<T>(PageDownloaderHolder.DailyPageDownloader);
}
