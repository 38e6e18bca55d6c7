namespace Ellevo.Connectivity.IpcClient
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;

	public readonly struct LiveCollectionQueryWithCustomCondition<T> : ILiveCollectionQuery<T>, IWithConditionString
	{
		readonly IAsyncServerConnection _connection;
		readonly string _serviceName, _adviseRequest, _unadviseRequest, _fieldsOverride;
		readonly int? _maxItems, _queryVersion;
		readonly LiveQueryUpdateStrategy _updateStrategy;
		readonly string _condition;

		public LiveCollectionQueryWithCustomCondition(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, string condition, int? maxItems = null, int? queryVersion = null, string fieldsOverride = null, LiveQueryUpdateStrategy updateStrategy = LiveQueryUpdateStrategy.UpdateExisting)
		{
			_connection = connection;
			_serviceName = serviceName;
			_adviseRequest = adviseRequest;
			_unadviseRequest = unadviseRequest;
			_condition = condition;
			_maxItems = maxItems;
			_queryVersion = queryVersion;
			_fieldsOverride = fieldsOverride;
			_updateStrategy = updateStrategy;
		}

		public LiveCollectionQueryWithCustomCondition(IAsyncServerConnection connection, string serviceName, string adviseRequest, string unadviseRequest, string condition, int? maxItems = null, string fieldsOverride = null, LiveQueryUpdateStrategy updateStrategy = LiveQueryUpdateStrategy.UpdateExisting)
			: this(connection, serviceName, adviseRequest, unadviseRequest, condition, maxItems, (int?)null, fieldsOverride, updateStrategy)
		{
		}

		/// <summary>
		/// <para>Use this method when the source data type has many fields, and you don't want to receive updates for all of them.</para>
		/// <para>Specify the updated fields using the SendFields and RequireFields methods. You can use them together or separately.</para>
		/// <para>The server will use the union of the fields from both methods to determine what is sent to the client. However,
		/// if the field is specified using both RequireFields and SendFields, the server guarantees that the field will
		/// be sent with every update.</para>
		/// </summary>
		public LiveCollectionQueryWithCustomCondition<T> OverrideSendFields(string fieldsOverride = "")
		{
			if (fieldsOverride == null)
				throw new ArgumentNullException(nameof(fieldsOverride), "Invalid fields override string.");
			if (_fieldsOverride != null)
				throw new Exception("Fields already overridden.");

			return new LiveCollectionQueryWithCustomCondition<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, _maxItems, _queryVersion, fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Use this method when the source data type has many fields, and you don't want to receive updates for all of them.</para>
		/// <para>Specify the updated fields using the SendFields and RequireFields methods. You can use them together or separately.</para>
		/// <para>The server will use the union of the fields from both methods to determine what is sent to the client. However,
		/// if the field is specified using both RequireFields and SendFields, the server guarantees that the field will
		/// be sent with every update.</para>
		/// </summary>
		public LiveCollectionQueryWithCustomCondition<T> SendFields<R>(Expression<Func<T, R>> selector)
		{
			if (_fieldsOverride != null)
				throw new Exception("Fields already overridden.");
			List<string> selectedFields = QueryUtilities.GetUsedFields(selector);
			string queryString = QueryUtilities.CreateFieldsQueryString(selectedFields);
			return OverrideSendFields(queryString);
		}

		/// <summary>
		/// <para>Create a new live query by use of options, and condition string.
		/// Disregards nested predicates.Neither the select statement predicate nor the query clauses like 'Select' are parsed.</para>
		/// <para>The resulting query is a combination of the specified condition string.
		/// If the specified condition string is '["LUX"+10,"LUX">13]', then the processed query is
		/// '["LUX"+10,"LUX">13]'.</para>
		/// </summary>
		public LiveCollectionQueryWithCustomCondition<T> Where(string condition)
		{
			if (string.IsNullOrEmpty(_condition))
				return new LiveCollectionQueryWithCustomCondition<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, condition, _maxItems, _queryVersion, _fieldsOverride, _updateStrategy);

			if (string.IsNullOrEmpty(condition))
				return this;

			string newCondition = _condition + "," + condition;
			return new LiveCollectionQueryWithCustomCondition<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, newCondition, _maxItems, _queryVersion, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Returns a specified number of contiguous elements from the start of the query.</para>
		/// </summary>
		/// <param name="max">The number of elements to return.</param>
		public LiveCollectionQueryWithCustomCondition<T> Max(int max)
		{
			return new LiveCollectionQueryWithCustomCondition<T>(_connection, _serviceName, _adviseRequest, _unadviseRequest, _condition, max, _queryVersion, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Sorts the elements of a query in ascending query length order according to a key.</para>
		/// <para>It is used to specify order for a query syntax.</para>
		/// </summary>
		/// <param name="key">A function to extract a key from an element.</param>
		public LiveCollectionQuery<T, K> OrderBy<K>(Expression<Func<T, K>> key)
		{
			return new LiveCollectionQuery<T, K>(_connection, _serviceName, _adviseRequest, _unadviseRequest, GetConditionString(), key, System.Collections.Generic.Comparer<K>.Default, _maxItems, _queryVersion, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Sorts the elements of a query in descending query length order according to a key.</para>
		/// <para>It is used to specify order for a query syntax.</para>
		/// </summary>
		/// <param name="key">A function to extract a key from an element.</param>
		public LiveCollectionQuery<T, K> OrderByDescending<K>(Expression<Func<T, K>> key)
		{
			return new LiveCollectionQuery<T, K>(_connection, _serviceName, _adviseRequest, _unadviseRequest, GetConditionString(), key, new LiveCollectionQueryHelpers.DescendingComparer<K>(), _maxItems, _queryVersion, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Usually the query response format is defined by the type of the query 'Select' syntax.
		/// The RequireKey method sets a requirement for the provided key.</para>
		/// <para>Updated rows will always have the key specified with RequireKey method in the response.</para>
		/// </summary>
		/// <param name="key">A function to extract a key from an element.</param>
		public LiveCollectionQuery<T, K> RequireKey<K>(Expression<Func<T, K>> key)
		{
			return new LiveCollectionQuery<T, K>(_connection, _serviceName, _adviseRequest, _unadviseRequest, GetConditionString(), key, keyValueComparer: null, _maxItems, _queryVersion, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Returns only a definite number of properties from T (specific fields of the matched rows).</para>
		/// <para>Rows are additionally filtered by rows query version.</para>
		/// </summary>
		/// <param name="selector">The anonymous type that consists of the specific fields of the data row.</param>
		public LiveCollectionQueryResult<T, R> Select<R>(Expression<Func<T, R>> selector)
		{
			string conditionString = GetConditionString() ?? string.Empty;
			return new LiveCollectionQueryResult<T, R>(_connection, _serviceName, _adviseRequest, _unadviseRequest, conditionString, selector, _maxItems, _fieldsOverride, _updateStrategy);
		}

		/// <summary>
		/// <para>Returns a definite as for the Select method, but will be returned as a deserialized <see cref="FieldValues"/>
		/// instead of the selector.</para>
		/// </summary>
		/// <param name="fields">The fields of the data row.</param>
		/// <param name="dateTimeKey">The field name that will be treated as a historic key.</param>
		/// <param name="keyValueNormalizer">Field value normalizer.</param>
		/// <param name="ensureUniqueKeyDates">Ensures the key to not repeat (within millisecond accuracy).
		/// This is required for the correct running of several queries with the same query version.
		///
		/// The second parameter specifies the name of the key that will play the role of certain data version for the returned values
		/// and will be excluded from the selector.
		/// The third parameter specifies a converter or normalizer to apply to the returned value of the name key.
		/// A key that is specified as a normalizer should return nulls to filter rows instead of throwing
		/// an exception.</para>
		/// </param>
		/// <exception cref="ArgumentNullException"/>
		public LiveCollectionQueryResult<T, FieldValues> Select(IEnumerable<CustomField> fields, string dateTimeKey = null,
			Func<DateTime?, DateTime?> keyValueNormalizer = null, bool ensureUniqueKeyDates = false)
		{
			List<string> queryFields = AsyncQueryHelpers.GetQueryFields(fields, dateTimeKey).ToList();
			string conditionString = GetConditionString() ?? string.Empty;
			RowDeserializerType<FieldValues> deserializer = TableDataDeserializer.CreateRowDeserializer(fields, keyValueNormalizer);
			RowUpdaterType<FieldValues> updater = TableDataDeserializer.CreateRowUpdater(fields);
			return new LiveCollectionQueryResult<T, FieldValues>(_connection, _serviceName, _adviseRequest, _unadviseRequest, conditionString, deserializer, updater, queryFields, _maxItems, _fieldsOverride, _updateStrategy, dateTimeKey, ensureUniqueKeyDates);
		}

		/// <summary>
		/// <para>The query is ordered by the date key and will throw an exception if there are several historic
		/// rows with the same key.</para>
		/// <para>If the rows are not naturally ordered, (historic key ascending), the comparer must be provided.</para>
		/// <para>Uses the FixedHashPartitioner to dispatch the rows to the several processing threads simultaneously.
		/// The result is a concurrent queue for the history rows, and sequential dictionary for the latest rows.</para>
		/// <para>Do not use DateTime for the R type if you can't provide a date key.</para>
		/// </summary>
		/// <param name="fields">The fields of the data row</param>
		/// <param name="dateTimeKey">The field name that will be treated as a historic key.</param>
		/// <param name="keyValueComparer">The historic keys comparer for correct ordering.</param>
		/// <param name="keyValueNormalizer">Field value normalizer.</param>
		/// <exception cref="ArgumentNullException"/>
		public LiveCollectionQueryResult<T, DateTime?, FieldValues> SelectOrderedByKey(IEnumerable<CustomField> fields, string dateTimeKey,
			IComparer<DateTime?> keyValueComparer = null, Func<DateTime?, DateTime?> keyValueNormalizer = null)
		{
			List<string> queryFields = AsyncQueryHelpers.GetQueryFields(fields, dateTimeKey).ToList();
			string conditionString = GetConditionString() ?? string.Empty;
			RowDeserializerType<FieldValues> deserializer = TableDataDeserializer.CreateRowDeserializer(fields, keyValueNormalizer);
			RowUpdaterType<FieldValues> updater = TableDataDeserializer.CreateRowUpdater(fields);
			RowDeserializerType<DateTime?> keyDeserializer = LiveCollectionQueryHelpers.CreateHistoricKeyDeserializer(dateTimeKey, keyValueNormalizer);
			return new LiveCollectionQueryResult<T, DateTime?, FieldValues>(_connection, _serviceName, _adviseRequest, _unadviseRequest, conditionString, keyDeserializer, deserializer, updater, queryFields, keyValueComparer ?? Comparer<DateTime?>.Default, _maxItems, _fieldsOverride, _updateStrategy);
		}

		ILiveCollectionQueryResult<R> ILiveCollectionQuery<T>.Select<R>(Expression<Func<T, R>> selector)
		{
			return Select(selector);
		}
		ILiveCollectionQueryResult<FieldValues> ILiveCollectionQuery<T>.Select(IEnumerable<CustomField> fields, string dateTimeKey, Func<DateTime?, DateTime?> keyValueNormalizer, bool ensureUniqueKeyDates)
		{
			return Select(fields, dateTimeKey, keyValueNormalizer, ensureUniqueKeyDates);
		}
		ILiveCollectionQueryResult<FieldValues> ILiveCollectionQuery<T>.SelectOrderedByKey(IEnumerable<CustomField> fields, string dateTimeKey, IComparer<DateTime?> keyValueComparer, Func<DateTime?, DateTime?> keyValueNormalizer)
		{
			return SelectOrderedByKey(fields, dateTimeKey, keyValueComparer, keyValueNormalizer);
		}

		public string GetConditionString()
		{
			return QueryUtilities.AppendQueryVersionCondition(_condition, _queryVersion);
		}
	}
}
