/*
 * A live list over a fixed sequence that always reports stable with no error. It never raises
 * change events, and Refresh does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Ellevo.Data.TorriRix
{
  internal sealed class StaticLiveList<T> : LiveList<T>, WithSynchronizationStatus, INotifyPropertyChanged, WithErrorCode, IRefreshable
  {
    public StaticLiveList(IEnumerable<T> items) => Items = items ?? throw new ArgumentNullException(nameof(items));

    public SynchronizationStatus Status => SynchronizationStatus.Stable;

    public string ErrorMessage => null;

    public int? ErrorCode => null;

    public IEnumerable<T> Items { get; }
    /// <summary>
    /// Subscriptions are discarded because the items never change.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

    public void Refresh() { }
  }
}
