using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Strings;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using FieldMap = Ellevo.Connectivity.IpcClient.FieldMap<Ellevo.Connectivity.IpcClient.KnownFields>;

namespace Storm.DataSource
{
	/// <summary>
	/// Provides features useful to determine custom Storm field information.
	/// </summary>
	public static partial class StormCustomFields
	{
		#region Internal state

		/// <summary>
		/// This maintains the per-ID or per-symbol-name caches.
		/// </summary>
		private static readonly object __syncRoot = new object();

		/// <summary>
		/// Maps the non-synchronizing symbol name and aggregation type pair to the fields structure (or
		/// <see cref="TaskCompletionSource{TResult}"/> generatable to the fields structure, while execution
		/// waits for retrieval of the field set being mapped to).
		/// </summary>
		private static readonly Dictionary<(string, AggregationType), object> __perSymbolCache = new();

		/// <summary>
		/// Maps the field set ID and aggregation type pair to the fields structure (or
		/// <see cref="TaskCompletionSource{TResult}"/> generatable to the fields structure, while execution
		/// waits for retrieval of the field set being mapped to).
		/// </summary>
		private static readonly Dictionary<(FieldSetId, AggregationType), object> __perIdCache = new();

		/// <summary>
		/// The last version stamp used when applying values to the caches. The per-ID and per-symbol-name caches only
		/// store new values that have captured the appropriate version stamp, ensuring that the cache remains
		/// consistent after a cache invalidation occurs while a request is in-flight.
		/// </summary>
		private static DateTime __versionStamp = DateTime.MinValue;

		#endregion

		#region Constants

		/// <summary>
		/// The query types for which a mid-point field can be added.
		/// </summary>
		private const FieldQueryTypeSupport __dailyAndIntradayQuery =
			FieldQueryTypeSupport.Daily | FieldQueryTypeSupport.Intraday;

		/// <summary>
		/// Gets the factory function for custom field support checks.
		/// </summary>
		public static FieldSupportCheckFactory CustomIsFieldSupportedFactory { get; } =
			TryGetCustomFieldSupportChecker;

		/// <summary>
		/// Gets the legacy <see cref="IsFieldSupportedCheckHandler"/> used for custom fields.
		/// </summary>
		public static IsFieldSupportedCheckHandler CustomIsFieldSupportedCheckHandler { get; } =
			LegacyFieldsSupportCheck;

		/// <summary>
		/// Gets the field key of the Expiration Date field.
		/// </summary>
		private static readonly string __expirationDateFid =
			SharedStringCache.Instance.Get(AsyncQueryHelpers.StripGvPrefix(FieldMap.GetFieldName(
				"ExpirationDate")));

		/// <summary>
		/// Gets the field key of the MidPoint field.
		/// </summary>
		private static readonly string __midPointFid =
			SharedStringCache.Instance.Get(AsyncQueryHelpers.StripGvPrefix(FieldMap.GetFieldName(
				"MidPoint")));

		/// <summary>
		/// Used to have the same deduplication mechanism apply to all queries, including these where result
		/// extraction isn't needed.
		/// </summary>
		private static readonly Func<StormFieldsCollection, StormFieldsCollection> __passThrough =
			static (StormFieldsCollection result) => result;

		/// <summary>
		/// Extracts the historic key from the fields collection.
		/// </summary>
		private static readonly Func<StormFieldsCollection, FieldSpec> __historicKey =
			static (StormFieldsCollection result) => result.GetHistoricKeyOrDefault();
		#endregion

		/// <summary>
		/// Clears out all cache system caches. This should be used in circumstances where field sets are expected to
		/// change.
		/// </summary>
		public static void InvalidateCaches()
		{
			lock (__syncRoot)
			{
				foreach (object obj in __perIdCache.Values)
				{
					if (obj is IDisposable disposable)
						disposable.Dispose();
				}

				foreach (object obj in __perSymbolCache.Values)
				{
					if (obj is IDisposable disposable)
						disposable.Dispose();
				}

				__perIdCache.Clear();
				__perSymbolCache.Clear();
				__versionStamp = DateTime.Now; // Any pending operation must have an older stamp
			}
		}

		#region Support for migrating code from former versions of Ellevo.Data

		/// <summary>
		/// Gets the <c>FieldSpec</c> corresponding to the historic key.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The historic key.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// Unable to resolve the symbol to a field set, or the generated code could not map the field set. Try
		/// regenerating the custom field code.
		/// </exception>
		public static async ValueTask<FieldSpec> GetHistoricKey(string symbol, AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");

			// Retrieve the field set based on the symbol name
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			return await GetBySymbolName(connectionSet.MarketConnection, symbol, aggregationType,
				__historicKey);
		}

		/// <summary>
		/// Gets the field key of the weighted symbol's price field based on the field key of the unweighted symbol's
		/// price field.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <param name="fieldKey">The field key corresponding to the unweighted price field.</param>
		/// <returns>
		/// The field key of the weighted symbol's price field.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// Unable to resolve the symbol to a field set, or the generated code could not map the field set. Try
		/// regenerating the custom field code.
		/// </exception>
		public static async ValueTask<FieldSpec> GetWeightKey(string symbol, AggregationType aggregationType,
			string fieldKey)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol));

			// Retrieve the field set based on the symbol name
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			return await GetBySymbolName(connectionSet.MarketConnection, symbol, aggregationType, fs =>
				fs.GetWeightKeyOrDefault(fieldKey));
		}

		/// <summary>
		/// Gets the <c>FieldSpec</c> corresponding to the provided field name.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="fieldName">The name of the field.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The <c>FieldSpec</c> corresponding to the provided field name.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// Unable to resolve the symbol to a field set, or the generated code could not map the field set. Try
		/// regenerating the custom field code.
		/// </exception>
		public static async ValueTask<FieldSpec> GetField(string symbol, string fieldName,
			AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");
			if (fieldName == null)
				ExceptionHelpers.ThrowArgumentNull(nameof(fieldName));

			// Retrieve the field set based on the symbol name
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			return await GetFieldInternal(connectionSet.MarketConnection, symbol, fieldName, aggregationType);
		}

		/// <summary>
		/// Gets the <c>FieldSpec</c> corresponding to the provided field name.
		/// </summary>
		/// <param name="connection">The market connection to use to look up the symbol.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="fieldName">The name of the field.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The <c>FieldSpec</c> corresponding to the provided field name.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="connection"/> or <paramref name="fieldName"/> is <c>null</c>.</exception>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// Unable to resolve the symbol to a field set, or the generated code could not map the field set. Try
		/// regenerating the custom field code.
		/// </exception>
		public static async ValueTask<FieldSpec> GetField(MarketConnection connection, string symbol,
			string fieldName, AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");
			ExceptionHelpers.ThrowIfNull(fieldName, nameof(fieldName));

			return await GetFieldInternal(connection, symbol, fieldName, aggregationType);
		}

		/// <summary>
		/// Gets the <c>FieldSpec</c> corresponding to the provided field name.
		/// </summary>
		/// <param name="fieldSet">The field set to use.</param>
		/// <param name="fieldName">The name of the field.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The <c>FieldSpec</c> corresponding to the provided field name.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="fieldSet"/> or <paramref name="fieldName"/> is <c>null</c>.</exception>
		/// <exception cref="ApplicationException">
		/// The generated code could not map the field set. Try regenerating the custom field code.
		/// </exception>
		public static async ValueTask<FieldSpec> GetField(FieldSet fieldSet, string fieldName,
			AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNull(fieldSet, nameof(fieldSet));
			ExceptionHelpers.ThrowIfNull(fieldName, nameof(fieldName));

			// Retrieve the fields based on the field set
			StormFieldsCollection stormFields = await GetByFieldSet(fieldSet, aggregationType);
			FieldSpec field = stormFields.GetFieldOrDefault(fieldName);

			// If some alias was used in the underlying field set, try looking it up using the alias name, resolving
			// that to the field within the storm fields set.
			if (field.IsDefault)
			{
				string? aliasName = await TryRemapFieldAlias(fieldSet, fieldName);
				if (aliasName != null)
					field = stormFields.GetFieldOrDefault(aliasName);
			}

			return field;
		}

		#endregion Support for migrating code from former versions of Ellevo.Data

		#region New custom field APIs

		/// <summary>
		/// Gets the fields data for a specified symbol and aggregation type.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The storm fields data.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// The generated code could not map the field set. Try regenerating the custom field code.
		/// </exception>
		public static async ValueTask<StormFieldsCollection> GetFieldsBySymbol(string symbol,
			AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");

			// Retrieve the field set based on the symbol name
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			return await GetBySymbolName<StormFieldsCollection>(
				connectionSet.MarketConnection, symbol, aggregationType, __passThrough);
		}

		/// <summary>
		/// Gets the fields data for a specified symbol and aggregation type.
		/// </summary>
		/// <param name="connection">The market connection to use to look up the symbol.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The storm fields data.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="connection"/> is <c>null</c>.</exception>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="ApplicationException">
		/// Unable to resolve the symbol to a field set, or the generated code could not map the field set. Try
		/// regenerating the custom field code.
		/// </exception>
		public static async ValueTask<StormFieldsCollection> GetFieldsBySymbol(MarketConnection connection,
			string symbol, AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");

			return await GetBySymbolName<StormFieldsCollection>(
				connection, symbol, aggregationType, __passThrough);
		}

		/// <summary>
		/// Gets the fields data for the specified field set and aggregation type.
		/// </summary>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The storm fields data.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="fieldSet"/> is <c>null</c>.</exception>
		/// <exception cref="ApplicationException">
		/// The generated code could not map the field set. Try regenerating the custom field code.
		/// </exception>
		public static async ValueTask<StormFieldsCollection> GetFieldsByFieldSet(FieldSet fieldSet,
			AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNull(fieldSet, nameof(fieldSet));

			return await GetByFieldSet(fieldSet, aggregationType);
		}

		/// <summary>
		/// Gets the field alias remaps for the specified symbol name and aggregation type.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The read-only map of field name to alias.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="InvalidOperationException">
		/// Unable to resolve the symbol to a field set.
		/// </exception>
		public static async ValueTask<ReadOnlyMap<string, string>> GetAliasRemaps(string symbol,
			AggregationType aggregationType)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name");

			// Retrieve the connection
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			// Retrieve (unsafely) the field set fields
			StormFieldsCollection stormFields = await GetBySymbolName(connectionSet.MarketConnection, symbol,
				aggregationType, __passThrough);

			// Obtain the actual field set from the cache, if available, assuming the ID is still current
			var fieldSet = connectionSet.MarketConnection.AsFacet<FieldSetFacet>().GetFieldSet(stormFields.Id);
			if (fieldSet.Status == default(SynchronizationStatus))
				await fieldSet;

			var(_, aliases) = await FieldAliasHelper.EnsureAliases(fieldSet);
			return aliases;
		}

		/// <summary>
		/// Replaces aliases from the specified symbol name and aggregation type.
		/// </summary>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <param name="fieldNames">The field names to replace aliases of.</param>
		/// <returns>
		/// A task that completes when the aliases in <paramref name="fieldNames"/> have been replaced.
		/// </returns>
		/// <exception cref="ArgumentException"><paramref name="symbol"/> is <c>null</c> or empty.</exception>
		/// <exception cref="InvalidOperationException">
		/// Unable to resolve the symbol to a field set.
		/// </exception>
		public static async ValueTask ReplaceAliases(string symbol, AggregationType aggregationType,
			IList<string> fieldNames)
		{
			ExceptionHelpers.ThrowIfNullOrEmpty(symbol, nameof(symbol), "Invalid symbol name.");

			// Retrieve the connection
			ConnectionSet connectionSet = await DataSourceManager.Instance.GetConnection();

			// Retrieve (unsafely) the field set fields
			StormFieldsCollection stormFields = await GetBySymbolName(connectionSet.MarketConnection, symbol,
				aggregationType, __passThrough);

			// Obtain the actual field set from the cache, if available, assuming the ID is still current
			var fieldSet = connectionSet.MarketConnection.AsFacet<FieldSetFacet>().GetFieldSet(stormFields.Id);
			if (fieldSet.Status == default(SynchronizationStatus))
				await fieldSet;

			await FieldAliasHelper.ReplaceAliases(fieldSet, fieldNames);
		}

		/// <summary>
		/// Gets a dynamic fields helper for the specified connection, field set, and selected fields for sending to
		/// a grid or data model.
		/// </summary>
		/// <param name="connection">The connection used to route queries for the dynamic field interface to.</param>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <param name="selectedFields">The selected fields.</param>
		/// <returns>
		/// The dynamic fields interface that queries can be routed to.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="connection"/> or <paramref name="fieldSet"/> is <c>null</c>.</exception>
		public static async ValueTask<DynamicFieldsHelper> GetDynamicFieldsHelper(
			GvIpcMarketConnection connection, FieldSet fieldSet, AggregationType aggregationType,
			IEnumerable<string>? selectedFields = null)
		{
			ExceptionHelpers.ThrowIfNull(connection, nameof(connection));
			ExceptionHelpers.ThrowIfNull(fieldSet, nameof(fieldSet));

			// Retrieve the fields for the field set
			StormFieldsCollection stormFields = await GetFieldsByFieldSet(fieldSet, aggregationType);

			selectedFields = await TransformAliases(fieldSet, selectedFields);
			return connection.GetDynamicFieldsHelper(stormFields.Id, stormFields.Fields, aggregationType,
				selectedFields, permitKeyFieldInList: true, CustomIsFieldSupportedFactory);
		}
		#endregion New custom field APIs

		#region Private Helpers
		/// <summary>
		/// Gets the collection of field information based on the provided symbol (to look up the field set).
		/// </summary>
		/// <param name="connection">The connection.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <param name="resultExtractor">A function to extract a smaller subset of the fields collection.</param>
		/// <returns>
		/// The storm fields collection data.
		/// </returns>
		private static ValueTask<T> GetBySymbolName<T>(MarketConnection connection, string symbol,
			AggregationType aggregationType, Func<StormFieldsCollection, T> resultExtractor)
		{
			TaskCompletionSource<StormFieldsCollection>? cachedCompletionSource = null;
			var performInitialization = false;

			// Check the per-symbol-name cache, or establish initialization of the per-symbol-name cache
			var key = (symbol, aggregationType);
			lock (__syncRoot)
			{
				if (__perSymbolCache.TryGetValue(key, out var value))
				{
					switch (value)
					{
					case StormFieldsCollection fieldSetCollection:
						return new(resultExtractor(fieldSetCollection));

					case TaskCompletionSource<StormFieldsCollection> taskCompletionSource:
						if (taskCompletionSource.Task.IsCompleted)
						{
							return new(resultExtractor(taskCompletionSource.Task.Result));
						}

						cachedCompletionSource = taskCompletionSource;
						break;

					case Exception exception:
						throw exception;

					default:
						ExceptionHelpers.ThrowApplication(
							"Invalid per-symbol cache for generated custom field set.");
						break;
					}
				}
				else
				{
					cachedCompletionSource = new();
					performInitialization = true;

					// Set state in __cache now
					__perSymbolCache[key] = cachedCompletionSource;
				}
			}

			// Perform initialization outside of lock
			if (performInitialization)
			{
				var fieldSet = FieldSetResolver.InitiateResolve(connection, symbol);
				ValueTask<StormFieldsCollection> stormFieldsTask;
				try
				{
					stormFieldsTask = GetByFieldSet(fieldSet, aggregationType);
				}
				catch (Exception exception) // Note: OperationCanceledException also caught
				{
					lock (__syncRoot)
						__perSymbolCache[key] = exception;
					cachedCompletionSource!.SetException(exception);
					throw;
				}

				if (stormFieldsTask.IsCompletedSuccessfully)
				{
					lock (__syncRoot)
						__perSymbolCache[key] = stormFieldsTask.Result;
					cachedCompletionSource!.SetResult(stormFieldsTask.Result);
					return new(resultExtractor(stormFieldsTask.Result));
				}

				// It didn't complete synchronously, check for faults now
				if (stormFieldsTask.IsFaulted)
				{
					lock (__syncRoot)
					{
						try
						{
							_ = stormFieldsTask.Result;
						}
						catch (Exception exception) // Note: OperationCanceledException also caught
						{
							__perSymbolCache[key] = exception;
							cachedCompletionSource!.SetException(exception);
							throw;
						}
					}
				}

				// Check for cancellation
				if (stormFieldsTask.IsCanceled)
				{
					cachedCompletionSource!.SetCanceled();
					ExceptionHelpers.ThrowOperationCanceled();
				}

				// stormFieldsTask is async, so kick off a task to compute; we also don't care about its completion
				(string, AggregationType) keyCapture = key;
				TaskCompletionSource<StormFieldsCollection> completionSourceCapture = cachedCompletionSource!;
				ValueTask<StormFieldsCollection> fieldsTaskCapture = stormFieldsTask;
				DateTime copyCacheVersion = __versionStamp;
				_ = Task.Factory.StartNew(
					new Action<object>(async version =>
				{
					var stamp = (DateTime)version;
					try
					{
						StormFieldsCollection dataValue = await fieldsTaskCapture;
						completionSourceCapture.SetResult(dataValue);
						lock (__syncRoot)
						{
							if (__versionStamp == stamp)
								__perSymbolCache[keyCapture] = dataValue;
						}
					}
					catch (OperationCanceledException)
					{
						completionSourceCapture.SetCanceled();
					}
					catch (Exception exception)
					{
						completionSourceCapture.SetException(exception);
						lock (__syncRoot)
						{
							if (__versionStamp == stamp)
								__perSymbolCache[keyCapture] = exception;
						}
					}
				}), copyCacheVersion, CancellationToken.None, TaskCreationOptions.None,
					TaskScheduler.FromCurrentSynchronizationContext());
			}

			// Wait for result/exception later without blocking other requests
			static async Task<T> BlockAndExtractResult(Func<StormFieldsCollection, T> extractorCapture,
				TaskCompletionSource<StormFieldsCollection> cachedCompletionSource)
			{
				StormFieldsCollection fieldsCapture = await cachedCompletionSource.Task;
				return extractorCapture(fieldsCapture);
			}

			return new(BlockAndExtractResult(resultExtractor, cachedCompletionSource!));
		}

		/// <summary>
		/// Gets the collection of field information based on the field set and the aggregation type.
		/// </summary>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The fields collection.
		/// </returns>
		private static ValueTask<StormFieldsCollection> GetByFieldSet(FieldSet fieldSet,
			AggregationType aggregationType)
		{
			// See if the field set was downloaded from a specific ID, try to look up fields by that ID
			var fieldSetId = fieldSet.Id;
			if (fieldSetId != null)
			{
				TaskCompletionSource<StormFieldsCollection>? cachedCompletionSource = null;
				var performInitialization = false;

				var key = (fieldSetId, aggregationType);
				lock (__syncRoot)
				{
					if (__perIdCache.TryGetValue(key, out var value))
					{
						switch (value)
						{
						case StormFieldsCollection fieldSetCollection:
							return new(fieldSetCollection);

						case TaskCompletionSource<StormFieldsCollection> taskCompletionSource:
							if (taskCompletionSource.Task.IsCompleted)
								return new(taskCompletionSource.Task.Result);
							cachedCompletionSource = taskCompletionSource;
							break;

						case Exception exception:
							throw exception;

						default:
							ExceptionHelpers.ThrowApplication(
								"Invalid per-ID cache for generated custom field set.");
							break;
						}
					}
					else
					{
						cachedCompletionSource = new();
						performInitialization = true;

						// Set state in __cache now
						__perIdCache[key] = cachedCompletionSource;
					}
				}

				if (performInitialization)
				{
					// Create a snapshot of the variables used by the lambda below
					FieldSetId idCapture = fieldSetId;
					FieldSet fieldSetCapture = fieldSet;
					TaskCompletionSource<StormFieldsCollection> completionSourceCapture =
						cachedCompletionSource!;
					AggregationType aggregationTypeCapture = aggregationType;
					DateTime copyCacheVersion = __versionStamp;

					// This runs on the caller's synchronization context
					_ = Task.Factory.StartNew(new Action<object>(async version =>
					{
						var stamp = (DateTime)version;
						try
						{
							idCapture = (await fieldSetCapture).Id;

							StormFieldsCollection fieldSetCollection =
								CreateFieldSetCollection(fieldSetCapture, aggregationTypeCapture);
							completionSourceCapture.SetResult(fieldSetCollection);
							lock (__syncRoot)
							{
								if (__versionStamp != stamp)
									return;
								__perIdCache[(idCapture, aggregationTypeCapture)] = fieldSetCollection;
							}
						}
						catch (OperationCanceledException)
						{
							completionSourceCapture.SetCanceled();
						}
						catch (Exception exception)
						{
							completionSourceCapture.SetException(exception);
							var idCapture2 = fieldSetCapture.Id;
							if (idCapture2 != null)
							{
								lock (__syncRoot)
								{
									if (__versionStamp == stamp)
									{
										__perIdCache[(idCapture2, aggregationTypeCapture)] = exception;
									}
								}
							}
						}
					}), copyCacheVersion, CancellationToken.None, TaskCreationOptions.None,
						TaskScheduler.FromCurrentSynchronizationContext());
				}

				return new(cachedCompletionSource!.Task);
			}
			else
			{
				// Capture snapshot of variables outside lambda
				FieldSet fieldSetCapture = fieldSet;
				AggregationType aggregationTypeCapture = aggregationType;

				static async ValueTask<StormFieldsCollection> BlockAndCreateFields(FieldSet fieldSetCapture,
					AggregationType aggregationTypeCapture)
				{
					_ = await fieldSetCapture;
					return await GetByFieldSet(fieldSetCapture, aggregationTypeCapture);
				}

				return BlockAndCreateFields(fieldSetCapture, aggregationTypeCapture);
			}
		}

		/// <summary>
		/// Gets the collection of field information based on the provided field name (to look up the field set).
		/// </summary>
		/// <param name="connection">The connection.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="fieldName">The name of the field.</param>
		/// <param name="aggregationType">The aggregation type.</param>
		/// <returns>
		/// The storm field.
		/// </returns>
		private static async ValueTask<FieldSpec> GetFieldInternal(MarketConnection connection, string symbol,
			string fieldName, AggregationType aggregationType)
		{
			// Retrieve the field set based on the symbol name
			StormFieldsCollection stormFields = await GetFieldsBySymbol(connection, symbol, aggregationType);
			FieldSpec field = stormFields.GetFieldOrDefault(fieldName);

			// If some alias was used in the underlying field set, try looking it up using the alias name, resolving
			// that to the field within the storm fields set.
			if (field.IsDefault)
			{
				FieldSet fieldSet = await connection.AsFacet<FieldSetFacet>().GetFieldSet(stormFields.Id);
				string? aliasName = await TryRemapFieldAlias(fieldSet, fieldName);
				if (aliasName != null)
					field = stormFields.GetFieldOrDefault(aliasName);
			}

			return field;
		}

		/// <summary>
		/// Tries to replace the specified field name with an alias name, if the alias phase has been completed.
		/// </summary>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="fieldName">The name of the field.</param>
		private static ValueTask<string?> TryRemapFieldAlias(FieldSet fieldSet, string fieldName)
		{
			// Retrieve the aliases for the field set
			ValueTask<(ReadOnlyArray<FieldSpec>, ReadOnlyMap<string, string>)> task =
				FieldAliasHelper.EnsureAliases(fieldSet);
			if (task.IsCompleted)
			{
				return new(HandleResult(task.Result, fieldName));
			}

			static async Task<string?> BlockAndHandle(string fieldNameCapture,
				ValueTask<(ReadOnlyArray<FieldSpec>, ReadOnlyMap<string, string>)> taskCapture)
			{
				(ReadOnlyArray<FieldSpec> fieldsCollection, ReadOnlyMap<string, string> aliases) =
					await taskCapture;
				return HandleResult((fieldsCollection, aliases), fieldNameCapture);
			}

			return new(BlockAndHandle(fieldName, task));
		}

		/// <summary>
		/// Transforms the specified collection of grid or observer fields to remove aliases.
		/// </summary>
		/// <param name="fieldSet">The field set.</param>
		/// <param name="selectedFields">The selected fields.</param>
		private static ValueTask<IEnumerable<string>?> TransformAliases(FieldSet fieldSet,
			IEnumerable<string>? selectedFields)
		{
			if (selectedFields == null)
				return new(selectedFields);

			// Make the alias checks and material replacements in-place
			static async Task<IEnumerable<string>> BlockAndTransform(FieldSet fieldSetCapture,
				List<string> remapped)
			{
				await FieldAliasHelper.ReplaceAliases(fieldSetCapture, remapped);
				return remapped;
			}

			return new(BlockAndTransform(fieldSet, selectedFields.ToList()));
		}

		/// <summary>
		/// Handles the fields collection and aliases dictionary to look up the alias from the field name.
		/// </summary>
		/// <param name="result">The field set result.</param>
		/// <param name="fieldName">The name of the field.</param>
		/// <returns>
		/// The alias of the field name, or <c>null</c> if there is no alias.
		/// </returns>
		internal static string? HandleResult(in (ReadOnlyArray<FieldSpec>, ReadOnlyMap<string, string>) result,
			string fieldName)
		{
			(ReadOnlyArray<FieldSpec> _, ReadOnlyMap<string, string> aliases) = result;
			return aliases.TryGetValue(fieldName, out string? alias) ? alias : null;
		}
		#endregion private helpers
	}
}
