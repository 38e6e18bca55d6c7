/*
 * Turns each entry of a source query into a child query and combines all children into one result.
 * When the source reports OK, the child list is rebuilt from its entries, and the combined result
 * stays Synchronizing while any child is not yet OK. Child responses lower an outstanding counter,
 * and reaching zero raises ResponseReceived, property and collection change events. A failing
 * child is either dropped and disposed (skipErrors) or turns the whole result into Error and
 * disposes all children. Enumeration yields the entries of OK children in source order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    internal class ProjectedQueryResult<S, R> : IAsyncQueryResult<R>, INotifyPropertyChanged, INotifyCollectionChanged
    {
        private readonly IAsyncQueryResult<S> _source;
        private readonly Func<S, IAsyncQueryResult<R>> _project;
        private readonly bool _skipErrors;

        private List<IAsyncQueryResult<R>> _results;
        /// <summary>
        /// Count of children not yet OK; the result reports Synchronizing while it is above zero.
        /// </summary>
        private int _outstandingResults;
        /// <summary>
        /// Error of the failed child when errors are not skipped; it keeps the status at Error
        /// until Refresh.
        /// </summary>
        private ErrorMessage _resultsError;

        public ProjectedQueryResult(IAsyncQueryResult<S> source, bool skipErrors, Func<S, IAsyncQueryResult<R>> project)
        {
            _source = source;
            _project = project;
            _skipErrors = skipErrors;
            // Subscribing comes before the status check, and a source that is already OK is
            // processed at once instead of waiting for its next response.
            source.ResponseReceived += OnSourceResponseReceived;
            if (source.DownloadStatus == DownloadStatus.OK)
                OnSourceResponseReceived(source);
        }

        private void OnSourceResponseReceived(IAsyncQueryResult<S> first)
        {
            if (first.DownloadStatus == DownloadStatus.OK)
            {
                _results = new List<IAsyncQueryResult<R>>();
                foreach (var msg in _source)
                {
                    var result = _project(msg);
                    _results.Add(result);
                    result.ResponseReceived += OnResultsResponseReceived;
                }
                // With three children, one already OK, the counter becomes 2. If all children are
                // already OK, or the source has no entries, it is 0 and completion is raised right
                // away.
                _outstandingResults = _results.Count;
                foreach (var r in _results)
                {
                    if (r.DownloadStatus == DownloadStatus.OK)
                        _outstandingResults--;
                }

                // When children are still pending, the last child's OK response raises completion
                // instead.
                if (_outstandingResults == 0)
                {
                    RaiseResponseReceived();
                }
            }
            else // Error or Waiting
            {
                RaiseResponseReceived();
            }
        }

        private void OnResultsResponseReceived(IAsyncQueryResult<R> baseResult)
        {
            var result = baseResult;
            if (result.DownloadStatus == DownloadStatus.OK)
            {
                _outstandingResults--;
                if (_outstandingResults == 0)
                {
                    RaiseResponseReceived();
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
            else if (result.DownloadStatus == DownloadStatus.Error)
            {
                if (_skipErrors)
                {
                    // Remove returns false for a child already dropped, so a repeated error from
                    // it is not counted twice.
                    if (_results.Remove(result))
                    {
                        _outstandingResults--;
                        result.ResponseReceived -= OnResultsResponseReceived;
                        result.Dispose();
                        if (_outstandingResults == 0)
                        {
                            RaiseResponseReceived();
                            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        }
                    }
                }
                else
                {
                    // Setting _results to null makes enumeration empty and lets the error take
                    // priority in DownloadStatus.
                    _resultsError = result.ErrorDescription;
                    foreach (var r in _results)
                        r.Dispose();
                    _results = null;
                    RaiseResponseReceived();
                }
            }
        }

        public IEnumerable<R> GetResult()
        {
            return this;
        }

        /// <summary>
        /// Disposes children and resets the counter and error, then refreshes the source; the
        /// constructor's subscription stays, so the source's next OK response rebuilds the
        /// children.
        /// </summary>
        public void Refresh()
        {
            if (_results != null)
            {
                foreach (var r in _results)
                    r.Dispose();
                _results = null;
            }
            _resultsError = null;
            _outstandingResults = 0;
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

        public IEnumerator<R> GetEnumerator()
        {
            // The list is null before the source is OK, after a non-skipped error, and after
            // Refresh.
            if (_results == null)
            {
                yield break;
            }

            foreach (var result in _results)
            {
                // Children still loading are skipped, so partial results can be enumerated while
                // the status is Synchronizing.
                if (result.DownloadStatus == DownloadStatus.OK)
                {
                    foreach (var inner in result)
                    {
                        yield return inner;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The source is disposed here too, so this object owns both the source and every child.
        /// </summary>
        public void Dispose()
        {
            PropertyChanged = null;
            CollectionChanged = null;
            _responseReceivedEvent = null;
            ResponseReceived = null;
            _source.ResponseReceived -= OnSourceResponseReceived;
            _source.Dispose();
            if (_results != null)
            {
                foreach (var result in _results)
                {
                    result.ResponseReceived -= OnResultsResponseReceived;
                    result.Dispose();
                }
                _results = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event AsyncQueryResultReceived<R> ResponseReceived;

        private event AsyncQueryResponseReceived<IEnumerable<R>> _responseReceivedEvent;
        event AsyncQueryResponseReceived<IEnumerable<R>> IAsyncQueryResponse<IEnumerable<R>>.ResponseReceived
        {
            add { _responseReceivedEvent += value; }
            remove { _responseReceivedEvent -= value; }
        }
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public DownloadStatus DownloadStatus
        {
            get
            {
                // Precedence is the recorded child error, then the children's progress, then the
                // source's own status.
                if (_resultsError != null)
                    return DownloadStatus.Error;
                if (_results != null)
                    return _outstandingResults > 0 ? DownloadStatus.Synchronizing : DownloadStatus.OK;
                return _source.DownloadStatus;
            }
        }

        /// <summary>
        /// Only a recorded child error or the source's error is reported; errors of skipped
        /// children do not appear here.
        /// </summary>
        public ErrorMessage ErrorDescription => _resultsError ?? _source.ErrorDescription;
    }
}
