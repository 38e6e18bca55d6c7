/*
 * Shares live collection query results between callers through a process-wide, reference-counted
 * cache. Entries are keyed by order key, condition, selector and synchronisation context. Get
 * creates a result only on a cache miss and counts each caller. Release uncounts, and when the
 * count reaches zero it disposes the result after a delay unless the entry was taken again
 * meanwhile. Every access to the dictionary and the counts goes through one static lock.
 */
namespace Storm.LiveCollectionQueryCaching
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using Ellevo;

	internal class AdviseCache
	{
		private static AdviseCache _instance;

		private Dictionary<CacheKey, ResultReference> cache = new Dictionary<CacheKey, ResultReference>();
		
		/// <summary>
		/// Milliseconds to wait before disposing an unreferenced result, so that a quick re-acquire
		/// reuses it.
		/// </summary>
		private static readonly int DISPOSE_DELAY = 6000;

		private static readonly object _lock = new object();
		private AdviseCache()
		{ }

		public CachedLiveCollectionQueryResult<T, K, R> Get<T, K, R>(
			CachedLiveCollectionQuery<T, K> query,
			Expression<Func<T, R>> selector)
			where T : new()
		{
			var cacheKey = new CacheKey<T>(query.Original.OrderKey, query.Original.GetConditionString(), selector);

			return Get(cacheKey, () => query.Original.Select(selector));
		}

		public CachedLiveCollectionQueryResult<T, K, R> Get<T, K, R>(
			CacheKey cacheKey,
			Func<Ellevo.Connectivity.IpcClient.LiveCollectionQueryResult<T, K, R>> makeResult)
		{
			ResultReference reference;
			lock (_lock)
			{
				if (!cache.TryGetValue(cacheKey, out reference))
				{
					reference = new ResultReference
					{
						Count = 0,
						Result = makeResult()
					};

					cache[cacheKey] = reference;
				}
				// Both new and found entries are counted here, so each Get must be matched by
				// exactly one Release with the same key.
				++reference.Count;
			}
			return new CachedLiveCollectionQueryResult<T, K, R>((Ellevo.Connectivity.IpcClient.LiveCollectionQueryResult<T, K, R>)reference.Result, cacheKey);
		}

		public void Release(CacheKey key)
		{
			lock (_lock)
			{
				// The dictionary indexer throws when the key is absent, so Release is valid only
				// for a key that came from Get.
				var reference = cache[key];
				reference.Count--;

				if (reference.Count == 0)
				{
					TaskEx.Run(async () =>
					{
						await TaskEx.Delay(DISPOSE_DELAY);
						lock (_lock)
						{
							// Rechecks under the lock: a Get during the delay has raised Count
							// above zero, which keeps the entry alive.
							if (reference.Count == 0 && this.cache.ContainsKey(key))
							{
								this.cache.Remove(key);
								reference.Result.Dispose();
							}
						}
					});
				}
			}
		}

		public static AdviseCache Instance
		{
			get
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_instance = new AdviseCache();
					}
					return _instance;
				}
			}
		}
	}
	public class CacheKey<T> : CacheKey
	{
		Expression _orderKey;
		Expression _selector;
		string _predicate;
		QuadeRex.SyncContextKey _context;
		public CacheKey(
			Expression orderKey,
			string predicate,
			Expression selector)
		{
			_orderKey = orderKey;
			_predicate = predicate;
			_selector = selector;
			// Captured at construction, so identical queries built in different synchronisation
			// contexts get separate cache entries.
			_context = QuadeRex.SyncContextKey.Current;
		}

		public override bool Equals(object obj)
		{
			var other = obj as CacheKey<T>;
			if (other != null)
			{
				var comparer = Ellevo.Connectivity.IpcClient.ExpressionComparer.Instance;
				return comparer.Equals(_orderKey, other._orderKey) &&
					_predicate.Equals(other._predicate) &&
					comparer.Equals(_selector, other._selector) &&
					_context.Equals(other._context);
			}
			return false;
		}

		public override int GetHashCode()
		{
			var comparer = Ellevo.Connectivity.IpcClient.ExpressionComparer.Instance;
			return comparer.GetHashCode(_orderKey) ^ 
				_predicate.GetHashCode() ^ 
				comparer.GetHashCode(_selector) ^ 
				_context.GetHashCode();
		}
	}

	internal class ResultReference
	{
		public IDisposable Result { get; set; }
		public int Count { get; set; }
	}
}
