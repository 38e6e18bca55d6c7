/*
 * Wraps a LiveList<T> that is built lazily, from a supplied factory or from a query through
 * DefaultLiveList.FromQuery. Every member locks the Lazy instance, so creation, refresh and
 * disposal never overlap, and any access after Dispose throws ObjectDisposedException.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix;

abstract class LiveCollectionProxyBase<T> : LiveCollectionProxy
{
	public LiveCollectionProxyBase(Func<LiveList<T>> real)
	{
		_lazy = new Lazy<LiveList<T>>(real);
	}

	public LiveCollectionProxyBase(Func<IAsyncQueryResult<T>> query)
	{
		_lazy = new Lazy<LiveList<T>>(() => DefaultLiveList.FromQuery(query));
	}

	protected LiveList<T> Real
	{
		get
		{
			lock (_lazy)
			{
				if (_isDisposed) throw new ObjectDisposedException(nameof(LiveCollectionProxyBase<T>), "Live collection proxy is already disposed.");
				return _lazy.Value;
			}
		}
	}

	public void Refresh()
	{
		lock (_lazy)
		{
			if (_isDisposed) throw new ObjectDisposedException(nameof(LiveCollectionProxyBase<T>), "Live collection proxy is already disposed.");
			// A first Refresh only builds the list; later calls forward to the list's own Refresh.
			if (_lazy.IsValueCreated)
			{
				Real.Refresh();
			}
			else
			{
				_ = Real;
			}
		}
	}

	public bool Force()
	{
		lock (_lazy)
		{
			if (_isDisposed) throw new ObjectDisposedException(nameof(LiveCollectionProxyBase<T>), "Live collection proxy is already disposed.");
			// Returns true only when this call built a non-null list, so ForceOrRefresh skips
			// refreshing a list it has just created.
			if (_lazy.IsValueCreated)
			{
				return false;
			}
			else
			{
				var real = Real;
				return real != null;
			}
		}
	}

	protected virtual void OnDisposing()
	{
		if (_lazy.IsValueCreated)
		{
			(_lazy.Value as IDisposable)?.Dispose();
		}
	}

	public void Dispose()
	{
		lock (_lazy)
		{
			if (!_isDisposed)
			{
				_isDisposed = true;
				OnDisposing();
			}
		}
	}

	readonly Lazy<LiveList<T>> _lazy;
	bool _isDisposed;
}

static class LiveCollectionProxyExtensions
{
	public static void ForceOrRefresh(this LiveCollectionProxy proxy)
	{
		if (!proxy.Force()) proxy.Refresh();
	}
}
