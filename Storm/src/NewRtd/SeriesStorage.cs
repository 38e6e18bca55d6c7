/*
 * Caches history series by SeriesKey and builds missing ones on demand, with every cache access
 * made while holding the lock on the series dictionary. On a miss, a compiled delegate calls a
 * generic maker closed over the page type for the field's value type; the delegate is cached per
 * value type, or per field set for mid-point series. Non-daily requests aggregate the daily
 * series, and filled daily requests wrap a NaN daily series, so one request can recursively create
 * and cache several underlying series. Subscribe adds subscribers to the cached series, and
 * Unsubscribe disposes a series once it has no listeners, then disposes any underlying series left
 * without listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using Storm.DataSource.Series;
using Storm.Rtd;
using TorriRixField = Ellevo.Data.FieldValueType;
using MissingBarOptions = Ellevo.Data.MissingBarOptions;

namespace Storm.NewRtd
{
	internal sealed class SeriesStorage
	{
		#region Storages

		/// <summary>
		/// One series per distinct key. The makers call GetSeries again while this lock is already
		/// held, which works because the lock is reentrant for the owning thread.
		/// </summary>
		private readonly Dictionary<SeriesKey, IHistorySeries> _series = new Dictionary<SeriesKey, IHistorySeries>();
		/// <summary>
		/// Compiled makers keyed by value type. Each delegate is bound to this instance, so the
		/// cache is per instance and each value type is compiled once.
		/// </summary>
		private readonly Dictionary<TorriRixField, MakeSeriesHandler> _lambdaCache = new Dictionary<TorriRixField, MakeSeriesHandler>();
		/// <summary>
		/// Keyed only by field set id. The maker keeps the min and max fields from the first call
		/// for that id, and later calls with the same id reuse them.
		/// </summary>
		private readonly Dictionary<FieldSetId, MakeSeriesHandler> _midPointSeriesMakerCache = new Dictionary<FieldSetId, MakeSeriesHandler>();

		#endregion

		#region Public pages-related functions

		/// <summary>
		/// Matches the parameter list of both MakeSeries and
		/// MidPointSeriesMaker.MakeMidPointSeries, so GenerateLambda can bind either one.
		/// </summary>
		private delegate IHistorySeries MakeSeriesHandler(SymbolRequest symbolRequest,
	                                                      FieldKey fieldKey,
	                                                      RTD.RequestType requestType,
	                                                      MissingBarOptions missingBarOptions,
	                                                      FieldAggregationMethod aggregationMethod,
	                                                      bool skipWeekends,
	                                                      DayOfWeek? weekStart = null,
	                                                      FieldKey? weightKey = null);

		public IHistorySeries GetSeries(SymbolRequest sub, in FieldKey field, RTD.RequestType type, MissingBarOptions filling, FieldAggregationMethod aggregation, bool skipWeekends, DayOfWeek? weekStart = null, FieldKey? weightKey = null)
		{
			// The week start is kept only for Weekly requests, so Monthly requests with Monday and
			// with null share one cache entry. The weight key is not part of the key, so the first
			// request's weight decides how the series is built.
			SeriesKey key = new SeriesKey(sub, field, type, filling, aggregation, skipWeekends, type == RTD.RequestType.Weekly ? weekStart : null);
			lock (_series)
			{
				return GetOrAddSeries(key, weightKey);
			}
		}

		private IHistorySeries GetOrAddSeries(SeriesKey seriesKey, FieldKey? weight)
		{
			if (!_series.TryGetValue(seriesKey, out IHistorySeries series))
			{
				var valueType = seriesKey.Field.ValueType;
				if (!_lambdaCache.TryGetValue(valueType, out MakeSeriesHandler methodHandler))
				{
					// Closes MakeSeries over the page type and compiles it on first use of this
					// value type.
					methodHandler = GenerateLambda(valueType, this, __makerMethod);
					_lambdaCache.Add(valueType, methodHandler);
				}
				// Invoking the handler can re-enter GetSeries, which adds the daily or NaN source
				// series to the cache before this series is added.
				series = methodHandler(seriesKey.SymbolRequest,
			                           seriesKey.Field,
			                           seriesKey.Type,
			                           seriesKey.Filling,
			                           seriesKey.Aggregation,
			                           seriesKey.SkipWeekends,
			                           seriesKey.WeekStart,
			                           weight);
				// Stores the key on the series so DisposeSeriesInternal can later remove the cache
				// entry.
				if (series is IWithSeriesKey srsKey)
				{
					srsKey.SeriesKey = seriesKey;
				}
				// Add throws on a duplicate key. The recursive calls use a different key (Daily
				// type or NaN filling), so they never collide with this one.
				_series.Add(seriesKey, series);
			}
			return series;

		}
		#endregion
		#region MidPoint

		private IHistorySeries GetOrAddMidPointSeries(SeriesKey seriesKey, FieldSetId fieldSetId, in FieldKey field, in FieldKey minField, in FieldKey maxField, FieldKey? weightField, RTD.RequestType type)
		{
			if (!_series.TryGetValue(seriesKey, out IHistorySeries series))
			{
				if (!_midPointSeriesMakerCache.TryGetValue(fieldSetId, out MakeSeriesHandler methodHandler))
				{
					var maker = new MidPointSeriesMaker(this, fieldSetId, minField, maxField);
					// The min field's value type picks the page type. The callers have already
					// checked that it is numeric and equal to the max field's type.
					methodHandler = maker.GenerateMakerMethod(minField.ValueType);
					_midPointSeriesMakerCache.Add(fieldSetId, methodHandler);
				}

				series = methodHandler(seriesKey.SymbolRequest,
			                           field,
			                           type,
			                           seriesKey.Filling,
			                           seriesKey.Aggregation,
			                           seriesKey.SkipWeekends,
			                           seriesKey.WeekStart,
			                           weightField);
				_series[seriesKey] = series;
				if (series is IWithSeriesKey srsKey)
				{
					srsKey.SeriesKey = seriesKey;
				}
			}
			return series;
		}

		public IHistorySeries GetMidPointSeries(FieldSetId fieldSetId,
		                                        SymbolRequest sub,
		                                        in FieldKey field,
		                                        in FieldKey minField,
		                                        in FieldKey maxField,
		                                        RTD.RequestType type,
		                                        MissingBarOptions filling,
		                                        FieldAggregationMethod aggregation,
		                                        bool skipWeekends,
		                                        DayOfWeek? weekStart,
		                                        FieldKey? weightField)
		{
			// Rejects empty min or max fields, mismatched value types, and non-numeric types
			// through ExceptionHelpers.ThrowInvalidOperation.
			if (minField.IsEmpty || maxField.IsEmpty || minField.ValueType != maxField.ValueType || !FieldSpecHelper.IsNumeric(minField.ValueType))
			{
				ExceptionHelpers.ThrowInvalidOperation($"Invalid min and max fields for simulated mid point series of field set: {fieldSetId}.");
			}
			// The week start is always null here, while SubscribeMidPoint puts its weekStart into
			// the key. So a weekly request with a week start maps to different keys in the two
			// methods.
			SeriesKey key = new SeriesKey(sub, field, type, filling, aggregation, skipWeekends, null);
			lock (_series)
			{
				return GetOrAddMidPointSeries(key, fieldSetId, field, minField, maxField, weightField, type);

			}
		}

		#endregion

		#region Generator functions

		#region FieldValueType

		/// <summary>
		/// Closes the generic maker over the CLR type mapped from the value type. It then builds an
		/// expression that calls the maker on objInstance, forwarding all eight parameters, and
		/// compiles it into a delegate that needs no reflection per call.
		/// </summary>
		private static MakeSeriesHandler GenerateLambda(
			TorriRixField fieldValueType,
			object objInstance,
			MethodInfo methodInfo)
		{
			Type pageType = FidField.GetFieldValueTypeMapping(fieldValueType);
			var method = methodInfo.MakeGenericMethod(pageType);

			// The instance is embedded as a constant, so the compiled delegate always targets that
			// object.
			var instanceConstant = Expression.Constant(objInstance);
			var symbolParam = Expression.Parameter(typeof(SymbolRequest));
			var fieldParam = Expression.Parameter(typeof(FieldKey));
			var typeParam = Expression.Parameter(typeof(RTD.RequestType));
			var fillingParam = Expression.Parameter(typeof(MissingBarOptions));
			var aggParam = Expression.Parameter(typeof(FieldAggregationMethod));
			var skipParam = Expression.Parameter(typeof(bool));
			var startParam = Expression.Parameter(typeof(DayOfWeek?));
			var weightParam = Expression.Parameter(typeof(FieldKey?));

			var returnExpression = Expression.Lambda<MakeSeriesHandler>(
				Expression.Call(instanceConstant,
				                method,
				                symbolParam,
				                fieldParam,
				                typeParam,
				                fillingParam,
				                aggParam,
				                skipParam,
				                startParam,
				                weightParam),
				symbolParam,
				fieldParam,
				typeParam,
				fillingParam,
				aggParam,
				skipParam,
				startParam,
				weightParam);

			// Compilation is costly, which is why callers cache the result.
			return returnExpression.Compile();
		}

		/// <summary>
		/// Returns the first non-public instance method with that name. Overloads are not
		/// distinguished.
		/// </summary>
		private static MethodInfo GetMakerMethod(Type type, string methodName)
		{
			foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				if (m.Name == methodName)
				{
					return m;
				}
			}

			ExceptionHelpers.ThrowNotSupported("Method for generating History series was not found.");
			return null;
		}

		/// <summary>
		/// Resolved once during type initialization.
		/// </summary>
		private static readonly MethodInfo __makerMethod = GetMakerMethod(typeof(SeriesStorage), "MakeSeries");

		private IHistorySeries<T> MakeSeries<T>(
			SymbolRequest symbolRequest,
			FieldKey field,
			RTD.RequestType type,
			MissingBarOptions filling,
			FieldAggregationMethod aggregationMethod,
			bool skipWeekends,
			DayOfWeek? weekStart = null,
			FieldKey? weightKey = null)
		{
			IHistorySeries<T> seriesResult;

			// There are three paths. Non-daily requests aggregate the daily series. Daily requests
			// with a filling other than the two NaN options wrap a daily NaN series. The remaining
			// daily requests read pages directly. For example, Weekly with ForwardFill creates
			// Daily with ForwardFill, which in turn creates Daily with NanInsteadOfMissing, so
			// three series are cached.
			if (type != RTD.RequestType.Daily)
			{
				// Daily
				var dailyResult = (IHistorySeries<T>)GetSeries(symbolRequest, field, RTD.RequestType.Daily, filling, FieldAggregationMethod.None, skipWeekends, weekStart, weightKey);
				// The daily source is requested with aggregation None, so all aggregation methods
				// share one daily series.
				IForwardIterableSeries<double?> weightSeries = null;
				// Volume-role fields are never weighted.
				if (weightKey != null && field.Role != FieldRole.Volume)
				{
					weightSeries = (IForwardIterableSeries<double?>)GetSeries(symbolRequest, weightKey.Value, RTD.RequestType.Daily, filling, FieldAggregationMethod.None, skipWeekends, weekStart, null);
				}

				// The aggregation method is resolved inside MakeAggregatedSeries through
				// HandleNonNumeric.
				seriesResult = MakeAggregatedSeries<T>(dailyResult, weightSeries, type, aggregationMethod, field, skipWeekends, weekStart);
			}
			else if (filling != MissingBarOptions.NanInsteadOfMissingBlocks &&
			         filling != MissingBarOptions.NanInsteadOfMissing)
			{
				// Try to get Nan series
				var iterableResult = (IHistorySeries<T>)GetSeries(symbolRequest, field, RTD.RequestType.Daily, MissingBarOptions.NanInsteadOfMissing, aggregationMethod, skipWeekends, weekStart, weightKey);
				// Fill it
				seriesResult = MakeFillingSeries(iterableResult, field, type, filling, aggregationMethod, skipWeekends, weekStart);
			}
			else
			{
				// Take Nan or MissingBar, no filling.
				seriesResult = new DailySeries<T>(PageStorageHolder<T>.DailyHistoryPageStorage, symbolRequest, field);
			}


			return seriesResult;
		}

		#region MidPoint

		/// <summary>
		/// Carries the owner, the field set and the min and max fields. This lets a compiled
		/// delegate with the shared MakeSeriesHandler signature build mid-point series.
		/// </summary>
		private sealed class MidPointSeriesMaker
		{
			private readonly SeriesStorage _owner;
			private readonly FieldSetId _fieldSetId;
			private readonly FieldKey _minField;
			private readonly FieldKey _maxField;
			public MidPointSeriesMaker(SeriesStorage owner, FieldSetId fieldSetId, in FieldKey minField, in FieldKey maxField)
			{
				_owner = owner;
				_fieldSetId = fieldSetId;
				_minField = minField;
				_maxField = maxField;
			}

			/// <summary>
			/// Inside this nested class, __makerMethod resolves to this class's own field, which
			/// points at MakeMidPointSeries rather than the outer MakeSeries.
			/// </summary>
			public MakeSeriesHandler GenerateMakerMethod(TorriRixField fieldValueType)
			{
				return SeriesStorage.GenerateLambda(fieldValueType, this, __makerMethod);
			}

			/// <summary>
			/// Non-daily requests aggregate the daily mid-point series, which is obtained by
			/// re-entering the owner. Unlike MakeSeries, this keeps the requested aggregation for
			/// the daily source. Weighting is skipped for Volume-role and simulated fields.
			/// </summary>
			private IHistorySeries<T> MakeMidPointSeries<T>(
				SymbolRequest symbolRequest,
				FieldKey field,
				RTD.RequestType type,
				MissingBarOptions filling,
				FieldAggregationMethod aggregationMethod,
				bool skipWeekends,
				DayOfWeek? weekStart,
				FieldKey? weightKey = null)
			{
				if (type != RTD.RequestType.Daily)
				{
					// Daily
					var dailyResult = (IHistorySeries<T>)_owner.GetMidPointSeries(_fieldSetId, symbolRequest, field, _minField, _maxField, RTD.RequestType.Daily, filling, aggregationMethod, skipWeekends, weekStart, weightKey);
					IForwardIterableSeries<double?> weightSeries = null;
					if (weightKey != null && field.Role != FieldRole.Volume && !field.IsSimulated)
					{
						weightSeries = (IForwardIterableSeries<double?>)_owner.GetSeries(symbolRequest, weightKey.Value, RTD.RequestType.Daily, filling, aggregationMethod, skipWeekends, weekStart, null);
					}

					return MakeAggregatedSeries<T>(dailyResult, weightSeries, type, aggregationMethod, field, skipWeekends, weekStart);
				}
				else
				{
					// Daily min and max series are built with no week start. T matches their
					// common value type, which the callers have validated.
					var minSeries = (IForwardIterableSeries<T>)_owner.GetSeries(symbolRequest, _minField, RTD.RequestType.Daily, filling, aggregationMethod, skipWeekends, null, weightKey);
					var maxSeries = (IForwardIterableSeries<T>)_owner.GetSeries(symbolRequest, _maxField, RTD.RequestType.Daily, filling, aggregationMethod, skipWeekends, null, weightKey);
					return new MidPointSeries<T>(field, minSeries, maxSeries);
				}
			}

			private static readonly MethodInfo __makerMethod = GetMakerMethod(typeof(MidPointSeriesMaker), "MakeMidPointSeries");
		}
		#endregion

		#endregion
		/// <summary>
		/// Maps each fill option to a wrapper around the series. Any other option returns the
		/// series unchanged. Every wrapper needs the source to implement IIterableSeries&lt;T&gt;.
		/// </summary>
		private static IHistorySeries<T> MakeFillingSeries<T>(
			IHistorySeries<T> series,
			FieldKey field,
			RTD.RequestType type,
			MissingBarOptions filling,
			FieldAggregationMethod aggregationMethod,
			bool skipWeekends,
			DayOfWeek? weekStart)
		{
			switch (filling)
			{
				case MissingBarOptions.BackFill:
					return new BackFilledSeries<T>((IIterableSeries<T>)series);
				case MissingBarOptions.ForwardFillFromLastKnownValue:
					return new ForwardFilledProjectedSeries<T>((IIterableSeries<T>)series);
				case MissingBarOptions.ForwardFill:
					return new ForwardFilledSeries<T>((IIterableSeries<T>)series);
				case MissingBarOptions.TimeWeightedAverageInterpolation:
				case MissingBarOptions.Interpolation:
				case MissingBarOptions.AverageInterpolation:
					return CreateInterpolatedSeries<T>(filling, field, skipWeekends, (IIterableSeries<T>)series);
			}

			return series;
		}

		/// <summary>
		/// Non-numeric fields fall back to forward filling whatever interpolation was asked for.
		/// TimeWeightedAverageInterpolation passes true where Interpolation passes skipWeekends.
		/// Any other option throws, which MakeFillingSeries never triggers.
		/// </summary>
		internal static IHistorySeries<T> CreateInterpolatedSeries<T>(MissingBarOptions filling, in FieldKey fieldKey, bool skipWeekends, IIterableSeries<T> series)
		{
			if (!FieldSpecHelper.IsNumeric(fieldKey.ValueType))
			{
				return new ForwardFilledSeries<T>(series);
			}

			switch (filling)
			{
				case MissingBarOptions.TimeWeightedAverageInterpolation:
					return new InterpolatedSeries<T>(series, true);
				case MissingBarOptions.Interpolation:
					return new InterpolatedSeries<T>(series, skipWeekends);
				case MissingBarOptions.AverageInterpolation:
					return new AverageInterpolatedSeries<T>(series);
				default:
					throw new InvalidOperationException($"Wrong filling type for interpolation: {filling}");
			}
		}

		/// <summary>
		/// Resolution order: non-numeric fields always get CloseValue, then an explicit method,
		/// then the field's own method, then its role, then the value type. For example, a numeric
		/// High-role field with None in both places resolves to MaxValue.
		/// </summary>
		internal static FieldAggregationMethod HandleNonNumeric<T>(
			FieldAggregationMethod aggregationMethod,
			in FieldKey field)
		{
			if (!FieldSpecHelper.IsNumeric(field.ValueType))
			{
				return FieldAggregationMethod.CloseValue;
			}

			if (aggregationMethod != FieldAggregationMethod.None)
			{
				return aggregationMethod;
			}

			aggregationMethod = field.AggregationMethod;
			if (aggregationMethod != FieldAggregationMethod.None)
			{
				return aggregationMethod;
			}

			switch (field.Role)
			{
				case FieldRole.Close:
					return FieldAggregationMethod.CloseValue;
				case FieldRole.High:
					return FieldAggregationMethod.MaxValue;
				case FieldRole.Low:
					return FieldAggregationMethod.MinValue;
				case FieldRole.Open:
					return FieldAggregationMethod.OpenValue;
				case FieldRole.Mid:
					return FieldAggregationMethod.AverageValue;
				case FieldRole.PriceVolume:
					return FieldAggregationMethod.VolumeWeightedAveragePrice;
			}

			// Used only when neither the request, the field nor the role gives a method.
			if (field.ValueType == FieldValueType.Double2)
			{
				return FieldAggregationMethod.VolumeWeightedAveragePrice;
			}
			else
			{
				return FieldAggregationMethod.AverageValue;
			}
		}

		/// <summary>
		/// Chooses the period wrapper from the request type. Weekly without a start day uses
		/// Sunday. Daily and any other type return the input unchanged.
		/// </summary>
		private static IHistorySeries<T> MakeAggregatedSeries<T>(
			IHistorySeries<T> series,
			IForwardIterableSeries<double?> weightSeries,
			RTD.RequestType type,
			FieldAggregationMethod aggregationMethod,
			in FieldKey field,
			bool skipWeekends,
			DayOfWeek? weekStart)
		{
			series = type switch
			{
				RTD.RequestType.Monthly => (IHistorySeries<T>)new MonthlyAggregatedSeries<T>((IForwardIterableSeries<T>)series, weightSeries, HandleNonNumeric<T>(aggregationMethod, field), skipWeekends),
				RTD.RequestType.Weekly => (IHistorySeries<T>)new WeeklyAggregatedSeries<T>((IForwardIterableSeries<T>)series,
					weightSeries,
					HandleNonNumeric<T>(aggregationMethod, field),
					skipWeekends,
					weekStart ?? DayOfWeek.Sunday),
				RTD.RequestType.Yearly => (IHistorySeries<T>)new YearlyAggregatedSeries<T>((IForwardIterableSeries<T>)series, weightSeries, HandleNonNumeric<T>(aggregationMethod, field), skipWeekends),
				RTD.RequestType.Quarterly => (IHistorySeries<T>)new QuarterlyAggregatedSeries<T>((IForwardIterableSeries<T>)series, weightSeries, HandleNonNumeric<T>(aggregationMethod, field), skipWeekends),
				_ => series,
			};
			return series;
		}
		#endregion


		#region Subscribe functions
		/// <summary>
		/// Validates the fields like GetMidPointSeries, then gets or creates the series and adds
		/// the subscribers under the same lock. This keeps a concurrent Unsubscribe from disposing
		/// the series between the two steps.
		/// </summary>
		public IHistorySeries SubscribeMidPoint(
			FieldSetId fieldSetId,
			in FieldSpec field,
			in FieldKey minField,
			in FieldKey maxField,
			SubscriptionGroup subscribers,
			SymbolRequest symbol,
			RTD.RequestType type,
			MissingBarOptions filling,
			FieldAggregationMethod aggregationMethod,
			bool skipWeekends,
			DayOfWeek? weekStart,
			FieldKey? weightKey)
		{
			if (minField.IsEmpty || maxField.IsEmpty || minField.ValueType != maxField.ValueType || !FieldSpecHelper.IsNumeric(minField.ValueType))
			{
				ExceptionHelpers.ThrowInvalidOperation($"Invalid min and max fields for simulated mid point series of field set: {fieldSetId}.");
			}

			SeriesKey key = new SeriesKey(symbol, field, type, filling, aggregationMethod, skipWeekends, weekStart);
			lock (_series)
			{
				var series = GetOrAddMidPointSeries(key, fieldSetId, field, minField, maxField, weightKey, type);
				series.AddSubscribers(subscribers);
				return series;
			}
		}

		public IHistorySeries Subscribe(SubscriptionGroup subscribers, SymbolRequest symbol, in FieldKey fieldKey, RTD.RequestType type, MissingBarOptions filling, FieldAggregationMethod aggregationMethod, bool skipWeekends, DayOfWeek? dayOfWeek, FieldKey? weightKey)
		{
			// Builds the same key as GetSeries, so subscribers attach to the series that GetSeries
			// returns for the same arguments.
			SeriesKey key = new SeriesKey(symbol, fieldKey, type, filling, aggregationMethod, skipWeekends, type == RTD.RequestType.Weekly ? dayOfWeek : null);
			lock (_series)
			{
				var serie = GetOrAddSeries(key, weightKey);
				serie.AddSubscribers(subscribers);
				return serie;
			}
		}

		/// <summary>
		/// Takes a snapshot of the underlying series before disposal. After this series is disposed
		/// and removed from the cache, it recurses into each underlying series that has no
		/// listeners. A source still listened to by another series survives.
		/// </summary>
		private void DisposeSeriesInternal(IHistorySeries series)
		{
			ReadOnlyArray<IHistorySeries> underlying;
			if (series is IWithUnderlyingSeries withUnderlyingSeries)
			{
				underlying = withUnderlyingSeries.UnderlyingSeries.ToReadOnlyArray();
			}
			else
			{
				underlying = EmptyReadOnlyArray<IHistorySeries>.Instance;
			}

			if (series is IWithSeriesKey srsKey)
			{
				_series.Remove(srsKey.SeriesKey);
			}

			series.Dispose();
			foreach (var s in underlying)
			{
				if (s != null && !s.HasListeners)
				{
					DisposeSeriesInternal(s);
				}
			}
		}

		/// <summary>
		/// Acts only when the series has no subscribers. Otherwise the listener stays registered.
		/// Returns true in every case.
		/// </summary>
		public bool Unsubscribe(IHistorySeriesListener listener, IHistorySeries series, in DailySubscriber sub)
		{
			lock (_series)
			{
				if (series.SubscriberCount == 0)
				{
					series.UnregisterListener(listener);
					if (!series.HasListeners)
					{
						DisposeSeriesInternal(series);
					}
				}
			}
			return true;
		}

		#endregion
	}
}
