/*
 * Shares live async query results so that identical selections made on the same synchronization
 * context reuse one result instead of starting another query. Callers wrap a query in
 * AsyncQueryWrapper, whose Select methods build a cache key from the query's condition string plus
 * the selector or the custom-field settings. The key is looked up in a static map keyed first by
 * SyncContextKey.Current and then by that key. A hit raises the cached AsyncQueryResultWrapper's
 * reference count, and a miss runs the query and stores a new wrapper with count one. Each Dispose
 * lowers the count, and the last one unhooks events, removes the entry and disposes the underlying
 * result.
 */
using Ellevo.Connectivity.IpcClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Linq.Expressions;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Entry points are the two extension methods at the end, which turn an AsyncQuery into an
    /// AsyncQueryWrapper whose Select calls go through the shared cache.
    /// </summary>
    public static class QueryResultsLifetimeManager
    {
        /// <summary>
        /// Outer map is keyed by synchronization context and inner maps by query key. Inner maps
        /// are created on first use and stay in the outer map after their last entry is removed.
        /// Every read or write of either level happens inside lock(__perContextQueryCache).
        /// </summary>
        private static readonly Dictionary<SyncContextKey, Dictionary<CacheKey, IRefCounted>> __perContextQueryCache = new Dictionary<SyncContextKey, Dictionary<CacheKey, IRefCounted>>();

#region class QueryCacheKey

        /// <summary>
        /// Base for the inner-map keys; subclasses supply value equality and a precomputed hash so
        /// two independently built keys for the same query hit the same entry.
        /// </summary>
        private abstract class CacheKey : IEquatable<CacheKey>
        {
            public abstract bool Equals(CacheKey other);
        }

        /// <summary>
        /// Key for selector-based results: two keys match when their condition strings are equal
        /// and ExpressionComparer judges the selectors equal, so separately written lambdas can
        /// share a result if ExpressionComparer finds them equal. Because T and R are part of the
        /// class type, keys with different generic arguments never match.
        /// </summary>
        private sealed class ExpressionConditionKey<T, R> : CacheKey
        {
            private readonly string _predicate;
            private readonly Expression _selector;
            private readonly int _hashCode;

            public ExpressionConditionKey(string predicate, Expression<Func<T, R>> selector)
            {
                _predicate = predicate;
                _selector = selector;
                // The hash is computed once, since both inputs are readonly; a null predicate or
                // selector contributes 0.
                _hashCode = HashCodeUtils.Combine(_predicate?.GetHashCode() ?? 0, _selector == null ? 0 : ExpressionComparer.Instance.GetHashCode(_selector));
            }

            public override bool Equals(object obj)
            {
                // Reference check first, then a type test, so objects of any other type or generic
                // instantiation compare unequal.
                return this == obj || (obj is ExpressionConditionKey<T,R> other && Equals(other));
            }
            
            public override bool Equals(CacheKey cacheKey)
            {
                return this == cacheKey || (cacheKey is ExpressionConditionKey<T, R> other && Equals(other));
            }

            private bool Equals(ExpressionConditionKey<T, R> other)
            {
                return string.Equals(_predicate, other._predicate) && ExpressionComparer.Instance.Equals(_selector, other._selector);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }
        }

        /// <summary>
        /// Key for custom-field results, made from the prefixed condition string, the date-time
        /// key, the field names and the normalizer delegate.
        /// </summary>
        private sealed class CustomConditionKey : CacheKey
        {
            private readonly string _predicate;
            private readonly string _dateTimeKey;
            private readonly string _fields;
            private readonly object _normalizer;
            private readonly int _hashCode;

            public CustomConditionKey(string predicate, string dateTimeKey, IEnumerable<CustomField> fields, object normalizer)
            {
                _predicate = predicate;
                _dateTimeKey = dateTimeKey;
                // Field names are joined with commas, so fields A and B give "A,B" while B and A
                // give "B,A" and a different key; a null sequence becomes an empty string, the
                // same as an empty list.
                _fields = fields?.Select(f => f.Name) is IEnumerable<string> fieldNames ? string.Join(",", fieldNames) : string.Empty;
                _normalizer = normalizer;
                _hashCode = HashCodeUtils.Combine(_predicate?.GetHashCode() ?? 0, _dateTimeKey?.GetHashCode() ?? 0, _fields?.GetHashCode() ?? 0, _normalizer?.GetHashCode() ?? 0);
            }

            public override bool Equals(object obj)
            {
                return this == obj || (obj is CustomConditionKey other && Equals(other));
            }
            
            public override bool Equals(CacheKey cacheKey)
            {
                return this == cacheKey || (cacheKey is CustomConditionKey other && Equals(other));
            }

            private bool Equals(CustomConditionKey other)
            {
                // The normalizer is compared with object.Equals, which for delegates means same
                // method and same target, so two distinct lambda instances usually produce
                // different keys.
                return string.Equals(_predicate, other._predicate) && string.Equals(_dateTimeKey, other._dateTimeKey) && string.Equals(_fields, other._fields) && Equals(_normalizer, other._normalizer);
            }

            public override int GetHashCode() => _hashCode;
        }

#endregion

#region class AsyncQueryResultWrapper<R>

        /// <summary>
        /// Reference-counted shared view over one IAsyncQueryResult; every forwarded event is
        /// raised with this wrapper as the sender or argument, not the underlying result.
        /// </summary>
        private sealed class AsyncQueryResultWrapper<R> : IQueryResultWrapper<R>
        {
            public event AsyncQueryResultReceived<R> ResponseReceived
            {
                add
                {
                    // The underlying ResponseReceived is hooked only when the first handler of
                    // either response event arrives, so one OnResponseReceived subscription serves
                    // both event types.
                    if (value != null)
                    {
                        if (_resultReceived == null && _responseReceived == null)
                            _result.ResponseReceived += OnResponseReceived;
                    }
                    _resultReceived = (AsyncQueryResultReceived<R>)Delegate.Combine(_resultReceived, value);
				}
                remove
                {
                    // Unhooking from the underlying result waits until both response handler lists
                    // are empty.
                    _resultReceived = (AsyncQueryResultReceived<R>)Delegate.Remove(_resultReceived, value);
                    if (_resultReceived == null && _responseReceived == null) 
                        _result.ResponseReceived -= OnResponseReceived;
                }
            }
            event AsyncQueryResponseReceived<IEnumerable<R>> IAsyncQueryResponse<IEnumerable<R>>.ResponseReceived
            {
                add
                {
                    if (value != null)
                    {
                        if (_resultReceived == null && _responseReceived == null)
                            _result.ResponseReceived += OnResponseReceived;
                    }
                    _responseReceived = (AsyncQueryResponseReceived<IEnumerable<R>>)Delegate.Combine(_responseReceived, value);
				}
                remove
                {
                    _responseReceived = (AsyncQueryResponseReceived<IEnumerable<R>>)Delegate.Remove(_responseReceived, value); ;
                    if (_resultReceived == null && _responseReceived == null)
                        _result.ResponseReceived -= OnResponseReceived;
                }
            }

            /// <summary>
            /// Same lazy hook and unhook pattern as the response events, keyed on this single
            /// handler list.
            /// </summary>
            public event NotifyCollectionChangedEventHandler CollectionChanged
            {
                add
                {
                    if (_collectionChanged == null)
                        _result.CollectionChanged += OnCollectionChanged;
                    _collectionChanged += value;
                }
                remove
                {
                    _collectionChanged -= value;
                    if (_collectionChanged == null)
                        _result.CollectionChanged -= OnCollectionChanged;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged
            {
                add
                {
                    if (_propertyChanged == null)
                        _result.PropertyChanged += OnPropertyChanged;
                    _propertyChanged += value;
                }
                remove
                {
                    _propertyChanged -= value;
                    if (_propertyChanged == null)
                        _result.PropertyChanged -= OnPropertyChanged;
                }
            }

            /// <summary>
            /// The count starts at 1 because the caller that triggered creation holds the first
            /// reference.
            /// </summary>
            internal AsyncQueryResultWrapper(IAsyncQueryResult<R> result, CacheKey key, SyncContextKey syncContext)
            {
                _refCount = 1;
                _result = result ?? throw new ArgumentNullException(nameof(result));
                _key = key ?? throw new ArgumentNullException(nameof(key));
                _context = syncContext ?? throw new ArgumentNullException(nameof(syncContext));
            }

            private int _refCount;
            public int RefCount => _refCount;

            public DownloadStatus DownloadStatus => _result.DownloadStatus;
            public ErrorMessage ErrorDescription => _result.ErrorDescription;

            /// <summary>
            /// The argument from the underlying result is ignored; interface-typed response
            /// handlers run before the typed result handlers.
            /// </summary>
            private void OnResponseReceived(IAsyncQueryResult<R> a)
            {
                _responseReceived?.Invoke(this);
                _resultReceived?.Invoke(this);
            }
            private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) =>
                _collectionChanged?.Invoke(this, e);
            private void OnPropertyChanged(object sender, PropertyChangedEventArgs e) => _propertyChanged?.Invoke(this, e);
            /// <summary>
            /// Each holder calls Dispose once. At zero, local handlers are dropped and the wrapper
            /// detaches from the result. The cache entry is then removed under the shared lock, so
            /// a later Select with the same key builds a fresh result. The finally block disposes
            /// the underlying result even if the removal throws.
            /// </summary>
            public void Dispose()
            {
                _refCount--;
                if (_refCount == 0)
                {
                    _responseReceived = null;
                    _resultReceived = null;
                    _collectionChanged = null;
                    _propertyChanged = null;
                    _result.PropertyChanged -= OnPropertyChanged;
                    _result.ResponseReceived -= OnResponseReceived;
                    _result.CollectionChanged -= OnCollectionChanged;
                    lock (__perContextQueryCache)
                    {
                        try
                        {
                            if (__perContextQueryCache.TryGetValue(_context, out var map))
                                map.Remove(_key);
                        }
                        finally { _result.Dispose(); }
                    }
                }
            }

            /// <summary>
            /// Called by SelectInternal on a cache hit while the shared lock is held.
            /// </summary>
            public void IncrementRefCount()
            {
                _refCount++;
            }

            private readonly IAsyncQueryResult<R> _result;
            private readonly CacheKey _key;
            private readonly SyncContextKey _context;
            private AsyncQueryResponseReceived<IEnumerable<R>> _responseReceived;
            private AsyncQueryResultReceived<R> _resultReceived;
            private NotifyCollectionChangedEventHandler _collectionChanged;
            private PropertyChangedEventHandler _propertyChanged;
            
            /// <summary>
            /// Returns the wrapper itself; enumeration is delegated to the current contents of the
            /// underlying result.
            /// </summary>
            public IEnumerable<R> GetResult()
            {
                return this;
            }

            public void Refresh()
            {
                _result.Refresh();
            }

            public IEnumerator<R> GetEnumerator()
            {
            	return _result.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
            	return _result.GetEnumerator();
            }
        }

        /// <summary>
        /// Immutable wrapper over a query: Where and OverrideSendFields return new wrappers around
        /// the refined query, and Select routes through the shared result cache.
        /// </summary>
        public readonly struct AsyncQueryWrapper<T> : IAsyncQuery<T>, IWithConditionString
        {
            public AsyncQueryWrapper(IAsyncQuery<T> query)
            {
                _query = query;
            }

            /// <summary>
            /// Only a plain AsyncQuery or a predicate-condition query can take a predicate; any
            /// other type, including a null query, throws.
            /// </summary>
            public AsyncQueryWrapper<T> Where(Expression<Func<T, bool>> predicate)
            {
                switch (_query)
                {
                    case AsyncQuery<T> query:
                        return new AsyncQueryWrapper<T>(query.Where(predicate));
                    case AsyncQueryWithPredicateCondition<T> query:
                        return new AsyncQueryWrapper<T>(query.Where(predicate));
                }
                throw new InvalidOperationException($"Cannot update current query ({_query?.GetType().ToString() ?? "{null}"}) with predicate.");
            }

            /// <summary>
            /// String conditions are accepted only on a plain AsyncQuery or a custom-condition
            /// query.
            /// </summary>
            public AsyncQueryWrapper<T> Where(string condition)
            {
                switch (_query)
                {
                    case AsyncQuery<T> query:
                        return new AsyncQueryWrapper<T>(query.Where(condition));
                    case AsyncQueryWithCustomCondition<T> query:
                        return new AsyncQueryWrapper<T>(query.Where(condition));
                }
                throw new InvalidOperationException($"Cannot update current query ({_query?.GetType().ToString() ?? "{null}"}) with custom condition string.");
            }

            /// <summary>
            /// Field overrides follow the same rule as string conditions: a plain AsyncQuery or a
            /// custom-condition query, otherwise a throw.
            /// </summary>
            public AsyncQueryWrapper<T> OverrideSendFields(string fieldsOverride = "")
            {
                switch (_query)
                {
                    case AsyncQuery<T> query:
                        return new AsyncQueryWrapper<T>(query.OverrideSendFields(fieldsOverride));
                    case AsyncQueryWithCustomCondition<T> query:
                        return new AsyncQueryWrapper<T>(query.OverrideSendFields(fieldsOverride));
                }
                throw new InvalidOperationException($"Cannot update current query ({_query?.GetType().ToString() ?? "{null}"}) with fields override string.");
            }

            /// <summary>
            /// Both this and the explicit interface implementation below use the cache, so callers
            /// holding only IAsyncQuery&lt;T&gt; also share results.
            /// </summary>
            public IQueryResultWrapper<R> Select<R>(Expression<Func<T, R>> selector) => SelectInternal<R>(selector);
            IAsyncQueryResult<R> IAsyncQuery<T>.Select<R>(Expression<Func<T, R>> selector) => SelectInternal<R>(selector);

            public IQueryResultWrapper<FieldValues> Select(IEnumerable<CustomField> fields, string dateTimeKey = null, Func<DateTime?, DateTime?> keyValueNormalizer = null) =>
                SelectInternal(fields, dateTimeKey, keyValueNormalizer);
            IAsyncQueryResult<FieldValues> IAsyncQuery<T>.Select(IEnumerable<CustomField> fields, string dateTimeKey, Func<DateTime?, DateTime?> keyValueNormalizer) =>
                SelectInternal(fields, dateTimeKey, keyValueNormalizer);
            
            private AsyncQueryResultWrapper<R> SelectInternal<R>(Expression<Func<T, R>> selector)
            {
                lock (__perContextQueryCache)
                {
                    // Copied to a local because lambdas inside a struct cannot capture instance
                    // members through this.
                    var query = _query;
                    return SelectInternal<R>(() => new ExpressionConditionKey<T, R>(query.GetConditionString(), selector), () => query.Select(selector));
                }
            }
            private AsyncQueryResultWrapper<FieldValues> SelectInternal(IEnumerable<CustomField> fields, string dateTimeKey = null, Func<DateTime?, DateTime?> keyValueNormalizer = null)
            {
                lock (__perContextQueryCache)
                {
                    var query = _query;
					// The element type's assembly-qualified name is prefixed with a newline
					// separator so the same condition over different types yields different keys;
					// the expression key needs no prefix because T is in its type.
					return SelectInternal<FieldValues>(() => new CustomConditionKey(typeof(T).AssemblyQualifiedName + "\n" + query.GetConditionString(), dateTimeKey, fields, keyValueNormalizer), () => query.Select(fields, dateTimeKey, keyValueNormalizer));
                }
            }
            /// <summary>
            /// Key and query come from factories so the query runs only on a cache miss; the lock
            /// is re-entered, as Monitor allows, keeping lookup and insert atomic.
            /// </summary>
            private AsyncQueryResultWrapper<R> SelectInternal<R>(Func<CacheKey> keyGen, Func<IAsyncQueryResult<R>> queryGen)
            {
                lock (__perContextQueryCache)
                {
                    var key = keyGen();
                    // Results are scoped per synchronization context, so the same query issued
                    // from another context gets its own result.
                    var context = SyncContextKey.Current;
                    var map = GetPerContextMap(context);
                    if (map.TryGetValue(key, out var res))
                        res.IncrementRefCount();
                    else map[key] = res = new AsyncQueryResultWrapper<R>(queryGen(), key, context);
                    // The cast holds because an ExpressionConditionKey<T,R> only matches entries
                    // created with the same R, and CustomConditionKey entries are only created for
                    // FieldValues.
                    return (AsyncQueryResultWrapper<R>)res;
                }
            }

            /// <summary>
            /// Called only from within the cache lock; creates the context's inner map on first
            /// use.
            /// </summary>
            private Dictionary<CacheKey, IRefCounted> GetPerContextMap(SyncContextKey context)
            {
                if (!__perContextQueryCache.TryGetValue(context, out var map))
                    __perContextQueryCache[context] = map = new Dictionary<CacheKey, IRefCounted>();
                return map;
            }

            public string GetConditionString() => _query.GetConditionString();
            
            private readonly IAsyncQuery<T> _query;
        }
#endregion

        /// <summary>
        /// Wraps the query returned by Where with a null predicate.
        /// </summary>
        public static AsyncQueryWrapper<T> GetCachedWithPredicate<T>(this AsyncQuery<T> query) => new AsyncQueryWrapper<T>(query.Where(predicate: null));

        /// <summary>
        /// Wraps the query returned by Where with a null condition string.
        /// </summary>
        public static AsyncQueryWrapper<T> GetCachedWithCondition<T>(this AsyncQuery<T> query) => new AsyncQueryWrapper<T>(query.Where(condition: null));
    }
}
