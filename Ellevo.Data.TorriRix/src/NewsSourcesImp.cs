/*
 * Keeps a read-only list of permissioned news sources, fetched once through an asynchronous query
 * that the constructor starts. Two query callbacks drive the state. The download-status handler
 * marks completion or failure. The response handler copies the rows into a list, frees the query
 * and raises a collection Reset. Until a non-empty list arrives, every read member answers as if
 * the list were empty, and all mutating members throw. Dispose, a failed download or a received
 * response detaches the query handlers and disposes the query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
  internal class NewsSourcesImp : LiveObjectBase, NewsSources
  {
    private GvIpcMarketConnection _connection;
    private AsyncQueryResult<NewsSourceImp> _query;
    private string _errorMessage;
    private SynchronizationStatus _status;
    private List<NewsSourceImp> _sources;

    public NewsSourcesImp(GvIpcMarketConnection connection)
    {
      _connection = connection;
      // Each row is projected into a NewsSourceImp carrying its permission item, description and
      // directory source.
      _query = QueryGenerators.GetPermissionedNewsSources(connection.Connection).Async.Select(_ => new NewsSourceImp() { Source = _.PermissionItem, Description = _.Description, DirectorySrc = _.DirectorySrc, });
      _query.ResponseReceived += OnSourcesResponseReceived;
      _query.PropertyChanged += OnSourcesPropertyChanged;
    }

    private void OnSourcesPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only DownloadStatus changes matter here; statuses other than OK and Error leave Status
      // untouched.
      if (e.PropertyName == nameof(_query.DownloadStatus))
      {
        switch (_query.DownloadStatus)
        {
          case DownloadStatus.OK:
            // The response handler can also set Completed; the Status setter skips equal values,
            // so listeners see a single change.
            Status = SynchronizationStatus.Completed;
            break;
          case DownloadStatus.Error:
            // The message is stored before Status turns Failed, so anyone reacting to the failure
            // can already read it.
            ErrorMessage = _query.ErrorDescription.ToString();
            Status = SynchronizationStatus.Failed;
            ReleaseQuery();
            break;
        }
      }
    }


    /// <summary>
    /// Can run more than once: after the first call _query is null and later calls do nothing.
    /// Handlers are detached before disposal so the released query no longer calls back into this
    /// object.
    /// </summary>
    private void ReleaseQuery()
    {
      if (_query != null)
      {
        _query.ResponseReceived -= OnSourcesResponseReceived;
        _query.PropertyChanged -= OnSourcesPropertyChanged;
        _query.Dispose();
        _query = null;
      }
    }

    private void OnSourcesResponseReceived(IAsyncQueryResult<NewsSourceImp> obj)
    {
      if (_query.DownloadStatus == DownloadStatus.OK)
      {
        // The rows are copied before ReleaseQuery, because it disposes the query and clears the
        // field.
        _sources = _query.ToList();
        ReleaseQuery();
        if (_sources.Count == 0)
        {
          // An empty result counts as a failure, and _sources goes back to null so Count reports 0
          // and the indexer returns null.
          _sources = null;
          Status = SynchronizationStatus.Failed;
          ErrorMessage = "Empty sources list received";
        }
        else
        {
          Status = SynchronizationStatus.Completed;
        }
        // Reset is raised for both outcomes, including the empty-list failure, so bound views
        // re-read the list.
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }
    }

    public event NotifyCollectionChangedEventHandler CollectionChanged;


    public SynchronizationStatus Status
    {
      get { return _status; }
      private set
      {
        // Notifies only on a real change, whereas ErrorMessage notifies on every assignment.
        if (value == _status) return;
        _status = value;
        OnPropertyChanged(nameof(Status));
      }
    }

    public string ErrorMessage
    {
      get { return _errorMessage; }
      private set
      {
        _errorMessage = value;
        OnPropertyChanged(nameof(ErrorMessage));
      }
    }

    public int IndexOf(NewsSource item)
    {
      // Only NewsSourceImp instances can be found; any other implementation or null yields -1,
      // just as Contains yields false.
      var newsSourceImp = item as NewsSourceImp;
      if (_sources != null && newsSourceImp != null)
      {
        return _sources.IndexOf(newsSourceImp);
      }

      return -1;
    }

    public NewsSource this[int index]
    {
      get
      {
        if (_sources == null)
        {
          return null;
        }

        // Once the list is loaded an out-of-range index throws from the underlying list; before
        // that any index returns null.
        return _sources[index];
      }
      set => throw new NotImplementedException();
    }

    public bool Contains(NewsSource item)
    {
      var newsSourceImp = item as NewsSourceImp;
      return _sources != null && newsSourceImp != null && _sources.Contains(newsSourceImp);
    }

    public int Count
    {
      get
      {
        if (_sources == null) return 0;
        return _sources.Count;
      }
    }

    public bool IsReadOnly => true;

    /// <summary>
    /// Yields nothing while the list is unloaded or after an empty response.
    /// </summary>
    public IEnumerator<NewsSource> GetEnumerator()
    {
      if (_sources != null)
      {
        foreach (var item in _sources)
        {
          yield return item;
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public void Dispose()
    {
      ReleaseQuery();
    }

    public void Add(NewsSource item)
    {
      throw new NotImplementedException();
    }

    public void Clear()
    {
      throw new NotImplementedException();
    }

    public void CopyTo(NewsSource[] array, int arrayIndex)
    {
      throw new NotImplementedException();
    }

    public bool Remove(NewsSource item)
    {
      throw new NotImplementedException();
    }

    public void Insert(int index, NewsSource item)
    {
      throw new NotImplementedException();
    }

    public void RemoveAt(int index)
    {
      throw new NotImplementedException();
    }
  }
}
