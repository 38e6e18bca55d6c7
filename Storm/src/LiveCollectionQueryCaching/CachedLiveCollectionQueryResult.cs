namespace Storm.LiveCollectionQueryCaching
{
	/// <summary>
	/// A caller's view of a shared live query result: disposing it releases the caller's hold on the result, which the
	/// <see cref="AdviseCache"/> disposes once nobody holds it.
	/// </summary>
	public class CachedLiveCollectionQueryResult<T, K, R> : LiveCollectionQueryResultWrapper<T, K, R>
	{
		private readonly CacheKey _key;
		private bool _released;

		public CachedLiveCollectionQueryResult(Ellevo.Connectivity.IpcClient.LiveCollectionQueryResult<T, K, R> original, CacheKey key)
			: base(original)
		{
			_key = key;
		}

		protected override void Dispose(bool disposing)
		{
			if (_released)
				return;
			_released = true;
			AdviseCache.Instance.Release(_key);
		}
	}
}
