/*
 * Wraps another NewsSources and re-raises its PropertyChanged and CollectionChanged events on a
 * given SynchronizationContext, so subscribers receive them on that context's thread. Reads and
 * the indexer setter pass straight through to the parent on the caller's own thread, and the other
 * mutators throw. Dispose detaches from the parent and runs the disposal callback once.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace  Ellevo.Data.TorriRix
{
  internal class NewsSourcesSyncView : LiveObjectBase, NewsSources
  {
    private NewsSources _parent;
    private SynchronizationContext _syncContext;
    private Action _onDisposed;

    public NewsSourcesSyncView(NewsSources parent, SynchronizationContext syncContext, Action onDisposed)
    {
      _parent = parent;
      _syncContext = syncContext;
      _onDisposed = onDisposed;
      _parent.PropertyChanged += OnParentPropertyChanged;
      _parent.CollectionChanged += OnParentCollectionChanged;
    }

    public void Dispose()
    {
      _parent.PropertyChanged -= OnParentPropertyChanged;
      _parent.CollectionChanged -= OnParentCollectionChanged;
      // The callback is cleared after running, so a second Dispose does not invoke it again.
      _onDisposed?.Invoke();
      _onDisposed = null;
    }

    public SynchronizationStatus Status { get { return _parent.Status; } }
    public string ErrorMessage { get { return _parent.ErrorMessage; } }

    public int Count => _parent.Count;

    public bool IsReadOnly => _parent.IsReadOnly;

    public NewsSource this[int index]
    {
      get => _parent[index];
      // Forwards the write to the parent, which decides whether it is allowed.
      set => _parent[index] = value;
    }

    public int IndexOf(NewsSource item)
    {
      return _parent.IndexOf(item);
    }

    public bool Contains(NewsSource item)
    {
      return _parent.Contains(item);
    }

    public IEnumerator<NewsSource> GetEnumerator()
    {
      return _parent.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Post queues the notification, so the parent may have changed again by the time it runs;
      // reading Status or ErrorMessage then returns the parent's current value, not the one at the
      // moment of the change.
      _syncContext.Post(_ => OnPropertyChanged(e.PropertyName), null);
    }

    private void OnParentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // The parent's event args object is passed along unchanged, with this view as the sender.
      _syncContext.Post(_ => OnCollectionChanged(e), null);
    }

    private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
      CollectionChanged?.Invoke(this, e);
    }

    public event NotifyCollectionChangedEventHandler CollectionChanged;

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
