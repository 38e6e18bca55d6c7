/*
 * Builds bars of a longer period (such as weeks or months) from a finer source series and keeps
 * them current as the source changes. Each bar is one row in a column store: the period's
 * normalized date plus one column per source field. IndexedStates runs one aggregation state per
 * column over every source reader of a period, then completes the row. The instance subscribes to
 * the source's events, rebuilds or patches its rows, and re-raises the events. When its reference
 * count is released, it drops its listeners, unsubscribes and disposes the source.
 * AggregateFutureBars applies the same machinery to an in-memory list of daily future bars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// A reference-counted proxy whose rows are derived from the series returned by Real. Available
	/// fields, status, error message and initialization state are read straight from that series.
	/// </summary>
	public class AggregatedTimeSeries :
		RefCountedImpl,
		CountedTimeSeries,
		ITimeSeriesProxy
	{
		private const string
			__traceCategory = nameof(AggregatedTimeSeries);

		private readonly string		_symbol;
		/// <summary>
		/// This instance owns the source: OnReleased disposes it after unsubscribing.
		/// </summary>
		private readonly TimeSeries	_timeSeries;

		private readonly
		AggregationMethod 	_aggregationMethod;
		private readonly
		DateTimeNormalizer 	_normalizer;

		/// <summary>
		/// RecalculateEverything replaces these two together. The incremental handlers append to
		/// them or overwrite their last row in place.
		/// </summary>
		private CustomFieldsStorage _storage;
		private IndexedStates 		_states;

		private
		AggregatedTimeSeries(
			string 					symbol,
			TimeSeries 				timeSeries,
			AggregationMethod 		aggregationMethod,
			Action 					callOnDispose,
			Aggregation				aggregation,
			ReleasingCallback		releasingCallback
		) : base(
			callOnDispose,
			releasingCallback
		) {
			// The aggregation argument is used only to pick the time line. Period bucketing uses
			// the normalizer built from aggregationMethod.
			TimeLine =
				TimeLineUtilities
					.GetAggregatedTimeLine(
						aggregation
					);

			_aggregationMethod	= aggregationMethod;
			_symbol				= symbol;

			_timeSeries 		= timeSeries;

			_normalizer =
				new DateTimeNormalizer(
					_aggregationMethod.Type,
					_aggregationMethod.WeekStartDay
				);

			TraceExt.TraceInfo(
				__traceCategory,
				"Creating time series. " +
				Description
			);

			// The handlers are attached before the first calculation, and both stay attached until
			// OnReleased detaches the same four.
			timeSeries.Initialized += OnDailyTimeSeriesInitialized;
			timeSeries.Changed += OnDailyTimeSeriesChanged;
			timeSeries.PropertyChanged += OnDailyTimeSeriesPropertyChanged;
			timeSeries.FieldsChanged += OnDailyTimeSeriesFieldsChanged;

			// This runs before any caller can subscribe, so the Changed event raised inside it
			// reaches no one.
			RecalculateEverything();
		}

		// WithTimeLine:

		public TimeLine		TimeLine	{ get; }

		// ITimeSeriesProxy:

		public TimeSeries	Real
		{
			get => _timeSeries;
		}

		// WithFields:

		public IEnumerable<Field>	AvailableFields
		{
			get => _timeSeries.AvailableFields;
		}

		public Field				DefaultField
		{
			get => _timeSeries.DefaultField;
		}

		// WithSynchronizationStatus:

		public SynchronizationStatus	Status
		{
			get => _timeSeries.Status;
		}

		public string					ErrorMessage
		{
			get => _timeSeries.ErrorMessage;
		}

		// TimeSeries:

		public bool		IsInitialized
		{
			get => _timeSeries.IsInitialized;
		}

		private string	Description
		{
			// Includes the current reference count, so the creation and disposal traces show how
			// many holders remained.
			get =>
				string.Format(
					"Aggregation: {0}; Symbol: {1}; Reference count: {2};",
					_aggregationMethod.Type,
					_symbol ?? "unknown",
					RefCount
				);
		}

		public
		event EventHandler<TimeSeriesChangedEventArgs>	Changed;

		public
		event PropertyChangedEventHandler				PropertyChanged;

		public
		event EventHandler<FieldsChangedEventArgs>		FieldsChanged;

		public
		event EventHandler<TimeSeriesChangedEventArgs>	Initialized;

		// Static initializer:

		public static AggregatedTimeSeries
		Make(
			string					symbol,
			TimeSeries				timeSeries,
			AggregationMethod		aggregationMethod,
			Action					callOnDispose,
			Aggregation				aggregation,
			ReleasingCallback		releasingCallback
		) {
			// When the source can report a field set id, the subclass is returned so callers can
			// query that id through the proxy. Otherwise the plain class is returned.
			var fieldSetIdProvider =
				timeSeries.TryGetWithFieldSetId();

			if
			(
				!(
					fieldSetIdProvider is null
				)
			) {
				return
					new WithFieldSetIdImpl(
						symbol,
						timeSeries,
						aggregationMethod,
						callOnDispose,
						aggregation,
						releasingCallback,
						fieldSetIdProvider
					);
			} else {
				return
					new AggregatedTimeSeries(
						symbol,
						timeSeries,
						aggregationMethod,
						callOnDispose,
						aggregation,
						releasingCallback
					);
			}
		}

		// Aggregation of a list of daily bars (the history engine's weekly and longer bars):

		/// <summary>
		/// Aggregates daily future bars, in the order of their trade dates, as the series does: a bar a period, dated with
		/// the period's start, whose contract dates are those of the period's last bar. With
		/// <paramref name="includeLastPeriod"/> false the last period, whose bar may still be incomplete, is left out.
		/// </summary>
		public static
		IEnumerable<TBar>
		AggregateFutureBars<TBar>(
			IEnumerable<TBar>		bars,
			AggregationMethod		aggregationMethod,
			bool					includeLastPeriod
		) where TBar : IFutureDailyBar, new()
		{
			// Bars without a trade date are dropped before periods are formed.
			var daily = bars.Where(bar => bar.TradeDate.HasValue).ToList();
			// Display and expiration dates take the last bar of the period by default. Caller
			// overrides are copied afterwards, so they win on the same key.
			var overrides = new Dictionary<string, FieldAggregationMethod> {
				[FutureFields.DisplayDate.Name] = FieldAggregationMethod.Last,
				[FutureFields.ExpirationDate.Name] = FieldAggregationMethod.Last
			};
			if (aggregationMethod.PerFieldOverrides is not null) {
				foreach (var pair in aggregationMethod.PerFieldOverrides)
					overrides[pair.Key] = pair.Value;
			}

			// This rebuilds the method with every setting unchanged except the merged override
			// table.
			var method = new AggregationMethod(aggregationMethod.Type, aggregationMethod.HighLowMethod, aggregationMethod.SkipWeekends,
				aggregationMethod.WeekStartDay, aggregationMethod.ClosePriceSelection, overrides);
			var normalizer = new DateTimeNormalizer(method.Type, method.WeekStartDay);
			// The column order here fixes the indices 0 to 7 that are read back when the bars are
			// yielded.
			var fields = new Field[] {
				Fields.Open, Fields.High, Fields.Low, Fields.Close, Fields.Volume, Fields.OpenInterest,
				FutureFields.DisplayDate, FutureFields.ExpirationDate
			};
			var storage = new CustomFieldsStorage(fields);
			var states = GetStates(fields, method, storage);

			for (int i = 0; i < daily.Count; i++) {
				// A period starts wherever a bar normalizes to a different date than the bar
				// before it, so the input must already be ordered. With weekly aggregation,
				// Mon–Fri of one week and Mon–Wed of the next start periods at i = 0 and i = 5.
				if (i == 0 || normalizer.Normalize(daily[i].TradeDate.Value) != normalizer.Normalize(daily[i - 1].TradeDate.Value))
					Aggregate(method, normalizer, new FutureDailyBarIterator<TBar>(daily, i), storage, false, states);
			}

			// The last row is dropped when the last period is excluded. With two weekly rows, one
			// bar is returned. With no rows the count is -1 and nothing is yielded. Because the
			// method is an iterator, all aggregation runs only when the result is first
			// enumerated.
			var count = includeLastPeriod ? storage.Count : storage.Count - 1;
			for (int i = 0; i < count; i++) {
				yield return new TBar {
					TradeDate = storage[i],
					Open = storage.Get<double?>(0, i),
					High = storage.Get<double?>(1, i),
					Low = storage.Get<double?>(2, i),
					Close = storage.Get<double?>(3, i),
					Volume = storage.Get<long?>(4, i),
					OpenInterest = storage.Get<long?>(5, i),
					DisplayDate = storage.Get<Date?>(6, i),
					ExpirationDate = storage.Get<Date?>(7, i)
				};
			}
		}

		// Implementation:

		internal static
		void
		Aggregate(
			AggregationMethod 				aggregationMethod,
			DateTimeNormalizer 				normalizer,
			Iterator<FieldReader> 			iterator,
			CustomFieldsStorage 			storage,
			bool 							overwrite,
			IndexedStates 					states
		) {
			// The period is fixed by the iterator's current reader, so the iterator must be
			// positioned on a row.
			var
			date = normalizer.Normalize(
				iterator.Current.Time
			);

			// Readers are consumed from the current position for as long as they normalize to the
			// same period. The first reader of the next period ends the sequence.
			var readers =
				iterator
					.AsEnumerable()
					.TakeWhile(
						reader =>
							normalizer.Normalize(reader.Time) == date
					);

			Aggregate(
				aggregationMethod,
				date,
				readers,
				storage,
				overwrite,
				states
			);
		}

		internal static
		IndexedStates
		GetStates(
			IEnumerable<Field>			fields,
			AggregationMethod			method,
			CustomFieldsStorage			storage
		) {
			return
				new IndexedStates(
					fields,
					method,
					storage
				);
		}

		private static
		void
		Aggregate(
			AggregationMethod 				aggregationMethod,
			DateTime 						date,
			IEnumerable<FieldReader> 		readers,
			CustomFieldsStorage 			storage,
			bool 							overwrite,
			IndexedStates 					states
		) {
			// Every state is cleared first, so nothing from the previous period leaks into this
			// one.
			states.Reset();

			// Weekend readers are filtered only after the period has been delimited. A period made
			// only of weekend readers still gets a row, but no state sees an update for it.
			if (aggregationMethod.SkipWeekends) {
				readers =
					readers.Where(
						reader =>
							reader.Time.IsWeekday()
					);
			}

			readers.Iter(
				reader => {
					states.Update(reader);
				}
			);

			// Overwrite replaces the date of the last row in place. Otherwise a new row is
			// appended. The date is written before Complete, and Complete receives the same flag.
			if (overwrite) {
				storage.Set(
					storage.Count - 1,
					date
				);
			} else {
				storage.Add(
					date
				);
			}

			states.Complete(overwrite);
		}

		public Iterator<FieldReader> From(DateTime dt)
		{
			// A negative result is treated as the complement of the insertion point, so
			// subtracting one selects the last row dated before dt. For rows Jan 1, Jan 8 and Jan
			// 15, dt = Jan 10 gives ~2, so the offset is 1 (Jan 8). A dt before every row gives
			// -1.
			var offset = _storage.BinarySearch(dt);

			if (offset < 0) {
				offset = ~offset - 1;
			}

			return new CustomFieldsIterator(_storage, offset);
		}

		public Iterator<FieldReader> GetIterator()
		{
			// Offset -1 is the same position that From returns for a time before the first row.
			return new CustomFieldsIterator(_storage, -1);
		}

		public IEnumerator<FieldReader> GetEnumerator()
		{
			return GetIterator();
		}

		IEnumerator
		IEnumerable.GetEnumerator()
		{
			return GetIterator();
		}

		protected override
		void
		OnReleased()
		{
			TraceExt.TraceInfo(
				__traceCategory,

				"Disposing of time series. " +
				Description
			);

			// Clearing this series' own listeners first means no subscriber is called while the
			// source is being detached and disposed.
			Initialized = null;
			Changed = null;
			FieldsChanged = null;
			PropertyChanged = null;

			_timeSeries.Initialized -= OnDailyTimeSeriesInitialized;
			_timeSeries.Changed -= OnDailyTimeSeriesChanged;
			_timeSeries.PropertyChanged -= OnDailyTimeSeriesPropertyChanged;
			_timeSeries.FieldsChanged -= OnDailyTimeSeriesFieldsChanged;

			_timeSeries.Dispose();
		}

		private
		void
		OnDailyTimeSeriesInitialized(
			object 						sender,
			TimeSeriesChangedEventArgs	args
		) {
			RecalculateEverything();

			Initialized?.Invoke(
				this,
				new TimeSeriesChangedEventArgs(
					this
				)
			);
		}

		private
		void
		OnDailyTimeSeriesChanged(
			object 						sender,
			TimeSeriesChangedEventArgs	args
		) {
			// A change that covers more than one instant is handled by a full rebuild. That
			// rebuild raises Changed itself, hence the early return.
			var from = args.From;
			var to = args.To;

			if (from != to) {
				RecalculateEverything();
				return;
			}

			var iterator = args.TimeSeries.From(DateTime.MaxValue);
			var date = _normalizer.Normalize(from);
			var timestamp = DateTime.MinValue;

			// With no rows yet, the minimum timestamp makes every change count as a new period.
			if (_storage.Count > 0) {
				timestamp = _storage[_storage.Count - 1];
			}

			// A change dated in a later period than the last row adds a new row. Any other change
			// rebuilds the last row.
			if (timestamp < date) {
				RecalculateLastBarAdded();
			} else {
				RecalculateLastBarChanged();
			}

			Changed?.Invoke(
				this,
				new TimeSeriesChangedEventArgs(
					this,
					date,
					date
				)
			);
		}

		private
		void
		OnDailyTimeSeriesFieldsChanged(
			object						sender,
			FieldsChangedEventArgs		args
		) {
			RecalculateEverything();

			FieldsChanged?.Invoke(
				this,
				new FieldsChangedEventArgs(
					this
				)
			);
		}

		private
		void
		OnDailyTimeSeriesPropertyChanged(
			object						sender,
			PropertyChangedEventArgs	args
		) {
			if (
				args
					.MatchesWith(
						nameof(Status),
						true
					)
				&&
				_timeSeries.Status == SynchronizationStatus.Synchronized
			) {
				RecalculateEverything();
			}

			PropertyChanged?.Invoke(
				this,
				args
			);
		}

		private
		void
		RecalculateEverything()
		{
			// A fresh storage and states are built from the source's current fields, so added or
			// removed fields are picked up.
			var storage =
				new CustomFieldsStorage(
					_timeSeries.AvailableFields
				);

			var states =
				GetStates(
					_timeSeries.AvailableFields,
					_aggregationMethod,
					storage
				);

			// Each yielded iterator starts at the first source reader of a period, and Aggregate
			// consumes the rest of that period from there.
			foreach (var iterator in
						GetFieldIterators(
							_timeSeries
						)) {
				Aggregate(
					_aggregationMethod,
					_normalizer,
					iterator,
					storage,
					false,
					states
				);
			}

			// The new data is published only after every period has been aggregated.
			_storage = storage;
			_states = states;

			Changed?.Invoke(
				this,
				new TimeSeriesChangedEventArgs(
					this
				)
			);

			_timeSeries.From(DateTime.MinValue);
		}

		private
		void
		RecalculateLastBarAdded()
		{
			// The source iterator is placed on its last reader, so the new row starts from that
			// single reader, which is the one that opened the new period.
			Aggregate(
				_aggregationMethod,
				_normalizer,
				_timeSeries.From(DateTime.MaxValue),
				_storage,
				false,
				_states
			);
		}

		private
		void
		RecalculateLastBarChanged()
		{
			// The last row is dated with its period's normalized start, which may fall on a day
			// that has no source reader.
			var from = _storage[_storage.Count - 1];
			var iterator = _timeSeries.From(from);

			// When the source has no reader on that date, From lands on an earlier reader from the
			// previous period. Stepping one forward moves to the period's first real reader.
			// Example: a week dated Monday Jan 15 with a first reader on Jan 16 would land on
			// Friday Jan 12, and Jan 16 is used instead. Without this step, the last row would be
			// overwritten with the previous week.
			if
			(
				!iterator.IsOnHead

				&&

				iterator.Current.Time < from

				&&

				iterator.MoveNext()
			) {
				from = iterator.Current.Time;
			}

			Aggregate(
				_aggregationMethod,
				_normalizer,
				_timeSeries.From(from),
				_storage,
				true,
				_states
			);
		}

		private
		IEnumerable<Iterator<FieldReader>>
		GetFieldIterators(
			IEnumerable<FieldReader> fieldReaders
		) {
			// Only consecutive readers are compared, so each run of readers in one period yields
			// one iterator, positioned at the run's first reader time.
			var last = DateTime.MinValue;

			foreach (var reader in fieldReaders) {
				var current = reader.Time;
				var date = _normalizer.Normalize(current);

				if (date != last) {
					last = date;
					yield return _timeSeries.From(current);
				}
			}
		}

		internal sealed
		class IndexedStates
		{
			/// <summary>
			/// This weight is used for unweighted fields and wherever a weight field reads null.
			/// </summary>
			const double __defaultWeight = 1;

			// Type declarations:

			private sealed
			class IndexedState
			{
				public const int NoIndex = -1;

				public readonly
				AggregationState.State	State;
				public readonly
				int						Index;

				public readonly
				bool					HasWeight;

				public
				IndexedState(
					AggregationState.State 	state,
					int 					index = NoIndex
				) {
					State = state;
					Index = index;

					// A state is weighted exactly when it was given a slot in the shared weights
					// array.
					HasWeight = index != NoIndex;
				}
			}

			// Fields:

			private readonly
			IndexedState[] 						_states;
			private readonly
			FieldReaderHelper<double?>[] 		_weightFieldReaders;
			private readonly
			double[]							_weights;

			// Constructors:

			public
			IndexedStates(
				IEnumerable<Field>			inputFields,
				AggregationMethod			method,
				CustomFieldsStorage			storage
			)
			{
				// A field's position in this list is also its column index in storage and is
				// passed to its state.
				var fields = inputFields.ToList();
				var weightFieldReaders = new List<FieldReaderHelper<double?>>();

				_states =
					fields
						.Select(
							(Field field, int index) => {
								FieldReaderHelper<double?>? weightFieldReader = null;
								int weightIndex = IndexedState.NoIndex;

								var fieldAggregationMethod =
									FieldAggregationMethod.Undefined;

								if (
									field
										is AggregableField
										aggregableField
								) {
									fieldAggregationMethod =
										aggregableField.AggregationMethod;

									// Only the field named "Close" that also has the Close role is
									// switched to the bid or ask method chosen by
									// ClosePriceSelection.
									if (
										field.IsInRole(
											FieldRole.Close
										)

										&&

										String.Equals(
											"Close",
											field.Name,
											StringComparison
												.OrdinalIgnoreCase
											)
									) {
										fieldAggregationMethod
											= method.ClosePriceSelection
												== AggregatedPriceSelection
													.Bid
												?
												FieldAggregationMethod
													.Bid
												:
												FieldAggregationMethod
													.Ask;
									}

									var weightField =
										aggregableField.WeightField;

									ValuationFieldReader? reader =
										weightField
											?.TryGetValuationReaderHelper();

									weightFieldReader = reader;

									// Weight readers are deduplicated by field. If Open and Close
									// are both weighted by Volume, both get slot 0, the weights
									// array has length 1, and Volume is read once per reader.
									if
									(
										!(reader is null)

										&&

										(weightIndex =
											weightFieldReaders.IndexOf(
												_reader =>
													weightFieldReader.Field
													==
													_reader.Field
											)) < 0
									) {
										weightIndex = weightFieldReaders.Count;

										weightFieldReaders.Add(
											weightFieldReader
										);
									}
								}

								{
									FieldAggregationMethod methodOverride;

									// A per-field override matched by name is applied last, so it
									// beats both the field's own method and the close price
									// selection.
									if (
										method.PerFieldOverrides is not null
										&&
										method.PerFieldOverrides
											.TryGetValue(
												field.Name,
												out methodOverride
											)
									) {
										fieldAggregationMethod =
											methodOverride;
									}
								}

								var weighted =
									!(weightFieldReader is null);

								AggregationState.State state;

								// The field's value type selects the typed state. Any other type
								// throws, which makes building the whole series fail.
								switch (field) {
									case
										Field<double?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<float?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<Int64?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<UInt64?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<Int32?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<UInt32?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<Int16?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<UInt16?> numberField
									:
										state =
											AggregationState.Get(
												storage,
												numberField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<Date?> field_
									:
										state =
											AggregationState.Get(
												storage,
												field_,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<DateTime?> field_
									:
										state =
											AggregationState.Get(
												storage,
												field_,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<TimeOfDay?> field_
									:
										state =
											AggregationState.Get(
												storage,
												field_,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<string> textField
									:
										state =
											AggregationState.Get(
												storage,
												textField,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									case
										Field<bool> field_
									:
										state =
											AggregationState.Get(
												storage,
												field_,
												weighted,
												fieldAggregationMethod,
												index
											);
										break;

									default:
										throw new
											ArgumentException(
												$"Unsupported field type: "
												+
												$"{field.Name} - {field.DataType}"
											);
								}

								return
									new IndexedState(
										state,
										weightIndex
									);
							}
						)
						.ToArray();

				_weightFieldReaders =
					weightFieldReaders.ToArray();
				_weights =
					new double[_weightFieldReaders.Length];
			}

			// Usage:

			public
			void
			Update(
				FieldReader reader
			) {
				var index = 0;

				// Each weight field is read once per source reader, before any state is updated.
				// Null weights become 1.
				foreach (var weightFieldReader in _weightFieldReaders) {
					_weights[index++] =
						weightFieldReader.Get(
							reader
						)
						??
						__defaultWeight;
				}

				foreach (var indexedState in _states) {
					// States without a weight slot are updated with weight 1.
					var weight =
						indexedState.HasWeight
							?
							_weights[indexedState.Index]
							:
							__defaultWeight;

					indexedState.State.Update(
						reader,
						weight
					);
				}
			}

			public void Reset()
			{
				foreach (var state in _states) {
					state.State.Reset();
				}
			}

			internal
			void
			Complete(
				bool overwrite
			) {
				// The overwrite flag is passed through unchanged, so every state knows whether the
				// last row was replaced or appended.
				foreach (var state in _states) {
					state.State.Complete(
						overwrite
					);
				}
			}
		}

		private sealed
		class WithFieldSetIdImpl
			:
			AggregatedTimeSeries,
			WithFieldSetId
		{
			// WithFieldSetId:

			FieldSetId WithFieldSetId.Id
			{
				get =>
					_idProvider.Id;
			}

			// Fields:

			private readonly WithFieldSetId _idProvider;

			// Constructors:

			public
			WithFieldSetIdImpl(
				string					symbol,
				TimeSeries				timeSeries,
				AggregationMethod		aggregationMethod,
				Action					callOnDispose,
				Aggregation				aggregation,
				ReleasingCallback		releasingCallback,
				WithFieldSetId			fieldSetIdProvider
			) : base(
				symbol,
				timeSeries,
				aggregationMethod,
				callOnDispose,
				aggregation,
				releasingCallback
			) {
				// Make only constructs this subclass with a non-null provider. The id is then
				// always read live from that provider.
				_idProvider =
					fieldSetIdProvider
					??
					throw new
						ArgumentNullException(
							nameof(fieldSetIdProvider)
						);
			}
		}
	}
}
