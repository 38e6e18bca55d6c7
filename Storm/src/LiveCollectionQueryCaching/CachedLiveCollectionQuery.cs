namespace Storm.LiveCollectionQueryCaching
{
	using Ellevo.Connectivity.IpcClient;
	using System;
	using System.Linq.Expressions;

	/// <summary>
	/// An ordered live query whose results are shared, through the <see cref="AdviseCache"/>, by every caller that selects
	/// the same rows in the same order on the same synchronization context.
	/// </summary>
	public class CachedLiveCollectionQuery<T, K> where T : new()
	{
		public CachedLiveCollectionQuery(LiveCollectionQuery<T, K> original)
		{
			Original = original;
		}

		public LiveCollectionQuery<T, K> Original { get; }

		public CachedLiveCollectionQueryResult<T, K, R> Select<R>(Expression<Func<T, R>> selector)
		{
			return AdviseCache.Instance.Get(this, selector);
		}
	}
}
