/*
 * Builds an inner query only after the field set for a connection and symbol has been resolved,
 * and presents that inner query as its own result. The constructor starts resolution and registers
 * a callback. On InSync the callback fills QueryFields, creates the inner query and subscribes to
 * its events; on InvalidRequest it only raises property changes. Until then, status and error come
 * from the resolution state and enumeration yields nothing. Inner events are re-raised with this
 * instance as sender, and Dispose tears both parts down at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.DataSource;

namespace Ellevo.Data.TorriRix
{
    public sealed class AsyncQueryResultWithFieldSetResolution<T> : IAsyncQueryResult<T>
    {
        private readonly FieldSet _fieldSet;
        private readonly Func<FieldSet, IAsyncQueryResult<T>> _queryMaker;
        private readonly Func<FieldSet, IEnumerable<CustomField>>? _queryFieldsProvider;

        /// <summary>
        /// Null until resolution reaches InSync and the query maker returns a non-null result, and
        /// reset to null by Dispose.
        /// </summary>
        private IAsyncQueryResult<T>? _queryResult;

        public AsyncQueryResultWithFieldSetResolution(
            MarketConnection connection, 
            string symbol,
            Func<FieldSet, IAsyncQueryResult<T>> queryMaker,
            Func<FieldSet, IEnumerable<CustomField>>? queryFieldsProvider = default)
        {
            _queryMaker = queryMaker ?? throw new ArgumentNullException(nameof(queryMaker));
            _queryFieldsProvider = queryFieldsProvider;
            // Starts empty so readers get an empty array rather than null while resolution is
            // pending or when it fails.
            QueryFields = EmptyReadOnlyArray<CustomField>.Instance;

            _fieldSet = FieldSetResolver.InitiateResolve(connection, symbol);
            // Any status other than InSync or InvalidRequest is ignored here, so no query is
            // created and no notification is raised.
            _fieldSet.OnResolved(() =>
            {
                switch (_fieldSet.Status)
                {
                    case SynchronizationStatus.InSync:
                        CreateQueryResult(_fieldSet);
                        // Raised after the query exists so listeners re-reading properties see the
                        // new status, fields and error together.
                        PropertyChanged?.RaiseAllPropertiesChanged(this);
                        break;
                    case SynchronizationStatus.InvalidRequest:
                        PropertyChanged?.RaiseAllPropertiesChanged(this);
                        break;
                }
            });
        }

        public FieldSet FieldSet => _fieldSet;

        public ReadOnlyArray<CustomField> QueryFields { get; private set; }

        public DownloadStatus DownloadStatus
        {
            get
            {
                // For example, InSync with no inner query reports Done, while a still-unresolved
                // field set reports Interrupt.
                return _fieldSet.Status switch
                {
                    SynchronizationStatus.InSync => _queryResult?.DownloadStatus ?? DownloadStatus.Done,
                    SynchronizationStatus.InvalidRequest => DownloadStatus.Done,
                    _ => DownloadStatus.Interrupt,
                };
            }
        }

        public ErrorMessage? ErrorDescription
        {
            get
            {
                if (_fieldSet.Status == SynchronizationStatus.InSync)
                {
                    // Reaching InSync without an inner query means the query maker returned null.
                    return _queryResult is not null ? _queryResult.ErrorDescription : new InternalErrorMessage("Query not generated.");
                }
                else if (_fieldSet.ErrorMessage != null)
                {
                    return new QueryErrorMessage(_fieldSet.ErrorMessage);
                }
                return null;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// The explicit interface event is stored apart from the public one, and
        /// OnQueryResponseReceived fires both.
        /// </summary>
        private AsyncQueryResponseReceived<IEnumerable<T>>? _responseReceivedEvent;
        event AsyncQueryResponseReceived<IEnumerable<T>>? IAsyncQueryResponse<IEnumerable<T>>.ResponseReceived
        {
            add => _responseReceivedEvent += value;
            remove => _responseReceivedEvent -= value;
        }

        public event AsyncQueryResultReceived<T>? ResponseReceived;

        /// <summary>
        /// Returns itself so every enumeration goes through GetEnumerator and reflects whichever
        /// inner query exists at that moment.
        /// </summary>
        public IEnumerable<T> GetResult() => this;

        /// <summary>
        /// Does nothing before the inner query exists or when it does not support refreshing.
        /// </summary>
        public void Refresh()
        {
            (_queryResult as IRefreshableQueryResponse)?.Refresh();
        }

        private void OnQueryCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        private void OnQueryResponseReceived(IAsyncQueryResult<T> query)
        {
            // Always use the outer instance as the query from 'QueryMaker' might be an unrelated instance.
            _responseReceivedEvent?.Invoke(this);
            ResponseReceived?.Invoke(this);
        }

        private void OnQueryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Yields an empty sequence before the inner query exists or after disposal.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => _queryResult?.GetEnumerator() ?? EmptyEnumerator<T>.Instance;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private int _disposeState;

        public void Dispose()
        {
            // The compare-exchange lets only the first caller, even among concurrent ones, run the
            // teardown.
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                _fieldSet.Dispose();
                if (_queryResult is not null)
                {
                    // Handlers are detached before disposing the inner query so its later events
                    // cannot reach this instance's subscribers.
                    _queryResult.CollectionChanged -= OnQueryCollectionChanged;
                    _queryResult.ResponseReceived -= OnQueryResponseReceived;
                    _queryResult.PropertyChanged -= OnQueryPropertyChanged;
                    _queryResult.Dispose();
                    _queryResult = null;
                }
            }
        }

        private void CreateQueryResult(FieldSet fieldSet)
        {
            // The fields provider runs before the query maker, and a missing provider or a null
            // result leaves QueryFields empty.
            QueryFields = _queryFieldsProvider?.Invoke(fieldSet)?.ToReadOnlyArray() ?? EmptyReadOnlyArray<CustomField>.Instance;
            _queryResult = _queryMaker(fieldSet);
            if (_queryResult is not null)
            {
                _queryResult.PropertyChanged += OnQueryPropertyChanged;
                _queryResult.ResponseReceived += OnQueryResponseReceived;
                _queryResult.CollectionChanged += OnQueryCollectionChanged;
            }
        }
    }
}
