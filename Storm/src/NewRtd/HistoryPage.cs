using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

using Storm.DataSource;
using Storm.DataSource.Series;

namespace Storm.NewRtd;

using KnownFields = Ellevo.Connectivity.IpcClient.KnownFields;

abstract class HistoryPageStorageBase<T>(PageDownloader pageDownloader) : IHistoryPageStorage<T>
{
    readonly PageDownloader _pageDownloader = pageDownloader;

    // Must be implemented in derived type.
    protected abstract (DateTime from, DateTime to) GetPageRange(DateTime time, SymbolRequest sub, FieldKey field);

    readonly Dictionary<PageKey, PageData> _pages = new Dictionary<PageKey, PageData>();

    public async ValueTask<IHistoryPage<T>?> Get(IHistoryPageListener listener, int? subscriberId, DateTime date, SymbolRequest symbol, FieldKey field, bool peek)
    {
        var (from, to) = GetPageRange(date, symbol, field);
        var key = new PageKey(symbol, field, from, to);

        Task<IHistoryPage<T>>? pageTask = null;

        lock (_pages)
        {
            if (_pages.TryGetValue(key, out var page))
            {
                pageTask = page.PageTask;
            }
            else
            {
                if (peek)
                {
                    return null;
                }
                var requestKey = new RequestKey(symbol, from, to);
                pageTask = _pageDownloader.DownloadPage(this, key, requestKey, field);
                page = new PageData(pageTask);
                _pages.Add(key, page);
            }
            page.RegisterSubscriber(listener, subscriberId);
        }

        // First, await the task outside the lock, allowing multiple threads to call `Get` simultaneously.
        IHistoryPage<T>? result;
        try
        {
            result = await pageTask;
        }
        catch (SynchronizationStatusErrorException)
        {
            result = null;
        }

        if (result is null)
            return null;

        lock (_pages)
        {
            // Second, test for re-entrancy. If this is the same page, then we don't need to do anything. Just return the result.
            if (_pages.ContainsKey(key))
            {
                result.Changed -= OnPageChanged;
                result.Changed += OnPageChanged;
            }
            // If this is a different entry, then the entry was removed while we were waiting for the result.
            else
            {
                if (result is not null && !result.IsDisposed)
                    result.Dispose();
                _pageDownloader.ReleaseResource(key);
                result = null;
            }
        }

        return result;
    }

    void OnPageChanged(IHistoryPage page, PageChangedEventArgs args)
    {
        var listeners = EmptyReadOnlyArray<IHistoryPageListener>.Instance;

        // While we only care about a single page, we must test, as this might be a multi page.
        lock (_pages)
        {
            if (_pages.TryGetValue(page.Key, out var data))
            {
                listeners = data.GetListenersSnapshot();
            }
        }

        for (int i = 0; i < listeners.Length; i++)
        {
            listeners[i].OnChanged(page, args);
        }
    }

    public void Unregister(IHistoryPageListener listener, in DailySubscriber subscriber)
    {
        List<PageKey>? disposed = null;

        lock (_pages)
        {
            // Unregister this listener on all registered pages.
            foreach (var (key, page) in _pages)
            {
                if (page.RemoveSubscriber(listener, subscriber.SubscriberId))
                {
                    page.DisposeIfComplete();
                    (disposed ??= []).Add(key);
                    _pageDownloader.ReleaseResource(key);
                }
            }

            if (disposed is null)
                return;

            // Remove all disposed pages from the collection.
            foreach (var key in disposed)
            {
                _pages.Remove(key);
            }
        }
    }

    void IHistoryPageStorage<T>.Unregister(IHistoryPageListener listener, in DailySubscriber subscriber) => Unregister(listener, subscriber);

    sealed class PageData
    {
        readonly HashSet<int> _subscribers;
        readonly HashSet<IHistoryPageListener> _listeners;

        public PageData(Task<IHistoryPage<T>> pageTask) {
            PageTask = pageTask;
            _listeners = [];
            _subscribers = [];
        }

        public Task<IHistoryPage<T>> PageTask { get; }

        public ReadOnlyArray<IHistoryPageListener> GetListenersSnapshot() => new ReadOnlyArray<IHistoryPageListener>(_listeners);

        public void RegisterSubscriber(IHistoryPageListener listener, int? subscriberId)
        {
            _listeners.Add(listener);
            if (subscriberId.HasValue)
                _subscribers.Add(subscriberId.Value);
        }

        // Returns true if there are no more subscribers.
        public bool RemoveSubscriber(IHistoryPageListener listener, int subscriber)
        {
            return (_subscribers.Remove(subscriber) && (_subscribers.Count == 0));
        }

        // Returns true if there are no more subscribers.
        public bool RemoveListener(IHistoryPageListener listener)
        {
            _listeners.Remove(listener);
            return _listeners.Count == 0;
        }

        public void DisposeIfComplete()
        {
            if (PageTask.IsCompleted)
            {
                try
                {
                    // Dispose only if page has already been created.
                    PageTask.GetAwaiter().GetResult().Dispose();
                }
                catch (SynchronizationStatusErrorException)
                {
                    // When peeking the pending page, this exception occurs because of synchronization error.
                    // Here we can simply ignore the error because we don't need to do anything.
                }
            }
        }
    }
}

class DailyHistoryPageStorage<T>(PageDownloader pageDownloader) : HistoryPageStorageBase<T>(pageDownloader)
{
    protected override (DateTime from, DateTime to) GetPageRange(DateTime time, SymbolRequest sub, FieldKey field)
    {
        return (new DateTime(time.Year, 1, 1), new DateTime(time.Year, 12, 31));
    }
}
