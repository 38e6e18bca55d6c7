using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    internal class ProjectSingleQueryResult<S, R> : IAsyncQueryResult<R>, INotifyPropertyChanged, INotifyCollectionChanged
    {
        private readonly IAsyncQueryResult<S> _source;
        private readonly AsyncQuerySingleResultSelector<S> _selector;
        private readonly Func<S, IAsyncQueryResult<R>> _projector;

        private IAsyncQueryResult<R> _result;
        private ErrorMessage _errorMessage;

        private bool _isDisposed;

        public ProjectSingleQueryResult(IAsyncQueryResult<S> source, AsyncQuerySingleResultSelector<S> selector, Func<S, IAsyncQueryResult<R>> projector)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _selector = selector ?? throw new ArgumentNullException(nameof(selector));
            _projector = projector ?? throw new ArgumentNullException(nameof(projector));

            if (_source.DownloadStatus == DownloadStatus.OK)
            {
                ProjectSource(_source);
            }
            else
            {
                _source.ResponseReceived += OnSourceResponseReceived;
            }
        }

        public DownloadStatus DownloadStatus
        {
            get
            {
                if (_errorMessage != null)
                    return DownloadStatus.Error;

                if (_result != null)
                    return _result.DownloadStatus;

                return _source.DownloadStatus;
            }
        }

        public ErrorMessage ErrorDescription
        {
            get
            {
                return _errorMessage ?? _result?.ErrorDescription ?? _source.ErrorDescription;
            }
        }

        private event AsyncQueryResponseReceived<IEnumerable<R>> _responseReceivedEvent;
        event AsyncQueryResponseReceived<IEnumerable<R>> IAsyncQueryResponse<IEnumerable<R>>.ResponseReceived
        {
            add { _responseReceivedEvent += value; }
            remove { _responseReceivedEvent -= value; }
        }

        public event AsyncQueryResultReceived<R> ResponseReceived;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private void ProjectSource(IAsyncQueryResult<S> source)
        {
            if (_selector(source, out var match))
            {
                SetResult(_projector(match));
            }
            else // no match
            {
                _errorMessage = new QueryErrorMessage("No matching result could be found.");
                RaiseResponseReceived();
                PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }
        }

        private void SetResult(IAsyncQueryResult<R> result)
        {
            _result = result;
            _errorMessage = null;
            var dlStatus = _result.DownloadStatus;
            if (dlStatus == DownloadStatus.OK)
            {
                // as usual, query with no results are a bit special
                RaiseResponseReceived();
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            else
            {
                if (dlStatus == DownloadStatus.Error)
                    RaiseResponseReceived();
                _result.ResponseReceived += OnResultResponseReceived;
            }
        }

        private void OnSourceResponseReceived(IAsyncQueryResult<S> sender)
        {
            // this method Should never be called by anyone else than the _source
            if (_source != sender)
            {
                throw new InvalidOperationException("Unexpected sender in callback.");
            }

            if (_source.DownloadStatus == DownloadStatus.OK)
            {
                ProjectSource(_source);
            }
            else // Error or Waiting
            {
                RaiseResponseReceived();
            }
        }

        private void OnResultResponseReceived(IAsyncQueryResult<R> sender)
        {
            // this method Should never be called by anyone else than the _result
            if (_result != sender)
            {
                throw new InvalidOperationException("Unexpected sender in callback.");
            }

            if (_result.DownloadStatus == DownloadStatus.OK)
            {
                _result.ResponseReceived -= OnResultResponseReceived;
            }

            RaiseResponseReceived();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerable<R> GetResult()
        {
            return this;
        }

        public void Refresh()
        {
            if (_result != null)
            {
                _result.Dispose();
                _result = null;
            }
            _errorMessage = null;
            _source.ResponseReceived -= OnSourceResponseReceived;
            _source.ResponseReceived += OnSourceResponseReceived;
            _source.Refresh();
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void RaiseResponseReceived()
        {
            _responseReceivedEvent?.Invoke(this);
            ResponseReceived?.Invoke(this);
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                this.PropertyChanged = null;
                this.CollectionChanged = null;
                this.ResponseReceived = null;
                _source.ResponseReceived -= OnSourceResponseReceived;
                _source.Dispose();
                if (_result != null)
                {
                    _result.ResponseReceived -= OnResultResponseReceived;
                    _result.Dispose();
                    _result = null;
                }
            }
        }

        #endregion

        public IEnumerator<R> GetEnumerator()
        {
            return _result?.DownloadStatus == DownloadStatus.OK
                ? _result.GetEnumerator()
                : EmptyEnumerator<R>.Instance;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class AsyncQueryProjector
    {
        /// <summary>
        /// Executes a function for each result in sequence and returns a <see cref="IAsyncQueryResult{R}"/>
        /// combining all results. This is meant to be used to query related information, resulting in a structure
        /// similar to database JOIN queries. Interval queries in either of the tables (which usually have an ID field)
        /// resulting in multiple results per row of the other table will produce a combined result for each iteration,
        /// in a cross-product fashion.
        /// </summary>
        /// <typeparam name="S">Type of the entries of the source query.</typeparam>
        /// <typeparam name="R">Type of the entries of the new query.</typeparam>
        /// <param name="source">The source query into which to nest another query.</param>
        /// <param name="skipErrors">Indicates whether queries that contain errors should be ignored.</param>
        /// <param name="project">The function creating the new query per entry of the source.</param>
        public static IAsyncQueryResult<R> Project<S, R>(this IAsyncQueryResult<S> source, bool skipErrors, Func<S, IAsyncQueryResult<R>> project)
        {
            return new ProjectedQueryResult<S, R>(source, skipErrors, project);
        }

        public static IAsyncQueryResult<R> ProjectSingle<S, R>(this IAsyncQueryResult<S> source, AsyncQuerySingleResultSelector<S> selector, Func<S, IAsyncQueryResult<R>> projector)
        {
            return new ProjectSingleQueryResult<S, R>(source, selector, projector);
        }
    }
}
