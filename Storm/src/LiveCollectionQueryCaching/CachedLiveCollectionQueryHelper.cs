namespace Storm.LiveCollectionQueryCaching
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Ellevo.Connectivity.IpcClient;

	/// <summary>
	/// Live queries ordered by a historic key whose results are shared, through the <see cref="AdviseCache"/>, by every caller
	/// that makes the same query on the same synchronization context (the live counterpart of the lifetime manager's
	/// cached async queries).
	/// </summary>
	public static class CachedLiveCollectionQueryHelper
	{
		public static CachedLiveCollectionQueryWithCondition<T> GetCached<T>(LiveCollectionQueryWithPredicateCondition<T> query)
			where T : new()
		{
			return new CachedLiveCollectionQueryWithCondition<T>(query);
		}
	}

	public readonly struct CachedLiveCollectionQueryWithCondition<T> where T : new()
	{
		private readonly LiveCollectionQueryWithPredicateCondition<T> _query;

		public CachedLiveCollectionQueryWithCondition(LiveCollectionQueryWithPredicateCondition<T> query)
		{
			_query = query;
		}

		public ILiveCollectionQueryResult<FieldValues> SelectOrderedByKey(IEnumerable<CustomField> fields, string dateTimeKey,
			IComparer<DateTime?> keyValueComparer = null, Func<DateTime?, DateTime?> normalizerFn = null)
		{
			var query = _query;
			var fieldList = fields.ToArray();
			var key = new OrderedByKeyCacheKey<T>(query.GetConditionString(), dateTimeKey, fieldList.Select(f => f.Name).ToArray(), keyValueComparer, normalizerFn);
			return AdviseCache.Instance.Get(key, () => query.SelectOrderedByKey(fieldList, dateTimeKey, keyValueComparer, normalizerFn));
		}
	}

	public class OrderedByKeyCacheKey<T> : CacheKey
	{
		private readonly string _condition;
		private readonly string _dateTimeKey;
		private readonly string[] _fields;
		private readonly object _comparer;
		private readonly Delegate _normalizer;
		private readonly QuadeRex.SyncContextKey _context;

		public OrderedByKeyCacheKey(string condition, string dateTimeKey, string[] fields, object comparer, Delegate normalizer)
		{
			_condition = condition ?? string.Empty;
			_dateTimeKey = dateTimeKey ?? string.Empty;
			_fields = fields;
			_comparer = comparer;
			_normalizer = normalizer;
			_context = QuadeRex.SyncContextKey.Current;
		}

		public override bool Equals(object obj)
		{
			return obj is OrderedByKeyCacheKey<T> other &&
				_condition == other._condition &&
				_dateTimeKey == other._dateTimeKey &&
				_fields.SequenceEqual(other._fields) &&
				Equals(_comparer, other._comparer) &&
				Equals(_normalizer, other._normalizer) &&
				_context.Equals(other._context);
		}

		public override int GetHashCode()
		{
			return _condition.GetHashCode() ^ _dateTimeKey.GetHashCode() ^ _context.GetHashCode();
		}
	}
}
