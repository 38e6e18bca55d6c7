/*
 * Wraps a source time series and exposes a gap-filled copy of it, with an extra row for each
 * calendar date the chosen frequency expects but the source lacks. Each source reader passes
 * through Compute, which asks one evaluator per source field to write filler values before
 * appending the date to a shared storage that the returned iterators read. Events from the source
 * drive the rebuild: a full rebuild on reset or field changes, and partial recomputation from a
 * change point otherwise. The proxy owns the source and disposes it with itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix;

public class DataFillingTimeSeriesProxy : TimeSeries
{
	private TimeSeries _real;
	private DataFillingFrequency _frequency;
	private DataFillingFillType _fillType;
	private bool _disposed;
	private CustomFieldsStorage _storage;
	/// <summary>
	/// One evaluator per source field, created with the field's position; all of them write into
	/// the current _storage and must be rebuilt whenever _storage is replaced.
	/// </summary>
	private List<DataFillingEvaluator.Evaluator> _evaluators;

	/// <summary>
	/// Timeline of the days this proxy reports; it is the standard week unless the frequency
	/// selects Saturday or all days.
	/// </summary>
	private readonly DailyTimeLine _timeLine;

	private DataFillingTimeSeriesProxy(TimeSeries real, DataFillingFrequency frequency,
		DataFillingFillType fillType)
	{
		_real = real;
		_frequency = frequency;
		_fillType = fillType;

		_storage = new CustomFieldsStorage(GetFields(_real));
		_evaluators = GetEvaluators(GetFields(_real), _fillType, _storage).ToList();

		_timeLine = new DailyTimeLine(DaysOfWeek.StandardWeek);
		if (_frequency == DataFillingFrequency.Weekdays)
		{
			_timeLine = new DailyTimeLine(DaysOfWeek.StandardWeek);
		}
		else if (_frequency == DataFillingFrequency.WeekdaysAndSaturday)
		{
			_timeLine = new DailyTimeLine(DaysOfWeek.StandardWeek | DaysOfWeek.Saturday);
		}
		else if (_frequency == DataFillingFrequency.AllDays)
		{
			_timeLine = new DailyTimeLine(DaysOfWeek.AllDays);
		}

		// Subscriptions are made before the initial build and are all undone in Dispose.
		_real.Initialized += OnInitialized;
		_real.Changed += OnChanged;
		_real.PropertyChanged += OnPropertyChanged;
		_real.FieldsChanged += OnFieldsChanged;
		_real.TimeLine.Changed += OnTimeLineChanged;
		
		RecalculateEverything();
		// Marks every source time from the earliest to the latest date on the timeline and then
		// sets its last time from the filled storage.
		RecalculateTimeLine(DateTime.MinValue, DateTime.MaxValue);
	}

	/// <summary>
	/// Chooses the subclass when the source exposes a field-set id, so that callers can still read
	/// that id through the proxy.
	/// </summary>
	public static DataFillingTimeSeriesProxy Make(TimeSeries real,
		DataFillingFrequency frequency, DataFillingFillType fillType)
	{
		var withFieldSetIdReal = real.TryGetWithFieldSetId();
		if (withFieldSetIdReal != null)
		{
			return new WithFieldSetIdImpl(real, frequency, fillType, withFieldSetIdReal);
		}
		else
		{
			return new DataFillingTimeSeriesProxy(real, frequency, fillType);
		}
	}

	public event EventHandler<TimeSeriesChangedEventArgs>? Changed;
	public event PropertyChangedEventHandler? PropertyChanged;
	public event EventHandler<FieldsChangedEventArgs>? FieldsChanged;
	public event EventHandler<TimeSeriesChangedEventArgs>? Initialized;
	
	public TimeLine TimeLine => _timeLine;

	public IEnumerable<Field> AvailableFields => _real.AvailableFields;

	private sealed class WithFieldSetIdImpl : DataFillingTimeSeriesProxy, WithFieldSetId
	{
		private readonly WithFieldSetId _idProvider;

		public WithFieldSetIdImpl(TimeSeries real, DataFillingFrequency frequency, DataFillingFillType fillType,
			WithFieldSetId fieldSetIdProvider)
			: base(real, frequency, fillType)
		{
			_idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
		}

		FieldSetId WithFieldSetId.Id => _idProvider.Id;
	}

	public Field DefaultField => _real.DefaultField;

	public SynchronizationStatus Status => _real.Status;

	public string? ErrorMessage => _real.ErrorMessage;

	public bool IsInitialized => _real.IsInitialized;

	/// <summary>
	/// Starting at -1 places the iterator before the first stored row.
	/// </summary>
	public Iterator<FieldReader> GetIterator()
	{
		return new CustomFieldsIterator(_storage, -1);
	}

	public IEnumerator<FieldReader> GetEnumerator()
	{
		return GetIterator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetIterator();
	}

	/// <summary>
	/// Positions on the last stored date at or before dt, or at -1 when dt precedes every stored
	/// date.
	/// </summary>
	public Iterator<FieldReader> From(DateTime dt)
	{
		var index = _storage.BinarySearch(dt);
		if (index < 0)
		{
			// With stored dates [Mon, Tue, Wed] and dt between Tue and Wed, the search gives ~2,
			// so index becomes 1 (Tue).
			index = ~index - 1;
		}

		if (index == -1)
		{
			_real.From(DateTime.MinValue);
		}


		return new CustomFieldsIterator(_storage, index);
	}

	private static IEnumerable<Field> GetFields(TimeSeries timeSeries)
	{
		return timeSeries.AvailableFields;
	}

	private static IEnumerable<DataFillingEvaluator.Evaluator> GetEvaluators(IEnumerable<Field> fields, 
		DataFillingFillType fillType, CustomFieldsStorage storage)
	{
		return fields.Select((field, index) => DataFillingEvaluator.Get(storage, field, fillType, index));
	}

	private void OnInitialized(object? sender, TimeSeriesChangedEventArgs args)
	{
		Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
	}

	/// <summary>
	/// A reset rebuilds everything; otherwise only the rows from args.From onward are recomputed,
	/// and then the timeline's last time is moved forward.
	/// </summary>
	private void OnChanged(object? sender, TimeSeriesChangedEventArgs args)
	{
		if (args.Reset)
		{
			RecalculateEverything();
		}
		else
		{
			RecalculateAdded(args.From);
		}

		SetLastTime();
	}

	private void OnPropertyChanged(object? sender, PropertyChangedEventArgs args)
	{
		PropertyChanged?.Invoke(this, args);
	}

	private void OnFieldsChanged(object? sender, FieldsChangedEventArgs args)
	{
		RecalculateEverything();
		FieldsChanged?.Invoke(this, new FieldsChangedEventArgs(this));
	}


	private void OnTimeLineChanged(TimeLine sender, DateTime startTime, DateTime endTime)
	{
		RecalculateTimeLine(startTime, endTime);
	}

	/// <summary>
	/// Only the source's own times within [startTime, endTime] are included in the timeline; filled
	/// dates only affect LastTime.
	/// </summary>
	private void RecalculateTimeLine(DateTime startTime, DateTime endTime)
	{
		_real.From(startTime).AsEnumerable()
			.TakeWhile(reader => reader.Time <= endTime)
			.Iter(reader => _timeLine.Include(reader.Time));
		SetLastTime();
	}

	private void SetLastTime()
	{
		if (_storage.Count > 0)
		{
			_timeLine.LastTime = _storage[^1];
		}
	}

	/// <summary>
	/// Fresh storage and evaluators are built before the replay because evaluators keep a reference
	/// to the storage they were made with.
	/// </summary>
	private void RecalculateEverything()
	{
		_storage = new CustomFieldsStorage(GetFields(_real));
		_evaluators = GetEvaluators(GetFields(_real), _fillType, _storage).ToList();


		_real.GetIterator().AsEnumerable().Iter(Compute);

		Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this));
	}

	/// <summary>
	/// The row before the change point is kept as an anchor, so the replay can fill the gap between
	/// it and the first changed item; with no prior item, recalcFrom stays MinValue and all rows
	/// are dropped.
	/// </summary>
	private void RecalculateAdded(DateTime from)
	{
		var iterator = _real.From(from);

		var recalcFrom = DateTime.MinValue;
		if (!iterator.IsOnHead && iterator.MovePrev())
		{
			recalcFrom = iterator.Current.Time;
		}

		RemoveGreaterThan(recalcFrom);

		var addedFrom = _storage.Count;
		iterator = _real.From(from);
		iterator.AsEnumerable().Iter(Compute);

		// Changed fires only when rows were appended, and it reports the range from the first new
		// date to the last one.
		if (_storage.Count > addedFrom)
		{
			var addedFromDate = _storage[addedFrom];
			var addedThruDate = _storage[^1];

			Changed?.Invoke(this, new TimeSeriesChangedEventArgs(this, addedFromDate, addedThruDate));
		}
	}

	/// <summary>
	/// Keeps only rows dated at or before dt: with [1, 2, 3] and dt 2, the found index 1 becomes 2,
	/// so 3 is removed; dt 2.5 also gives 2.
	/// </summary>
	private void RemoveGreaterThan(DateTime dt)
	{
		var index = _storage.BinarySearch(dt);
		index = index < 0 ? ~index : (index + 1);

		if (index < _storage.Count)
		{
			_storage.RemoveRange(index, _storage.Count - index);
		}
	}

	/// <summary>
	/// Before storing the reader's own date, every expected date between the last stored row and
	/// that date gets a filler row.
	/// </summary>
	private void Compute(FieldReader reader)
	{
		var date = reader.Time;
		if (_storage.Count > 0)
		{
			var lastIndex = _storage.Count - 1;
			var next = DataFillingHelper.GetNextDate(_storage[lastIndex], _frequency);
			// remainingDays counts down by one with each filler row, and evaluators get the index
			// of the row just added and lastIndex, the row before the gap.
			var remainingDays = DataFillingHelper.GetNumberOfDaysBetween(next, date, _frequency) + 2;

			while (next < date)
			{
				foreach (var evaluator in _evaluators)
				{
					evaluator.Fill(reader, _storage.Count - 1, remainingDays, lastIndex);
				}

				_storage.Add(next);

				next = DataFillingHelper.GetNextDate(next, _frequency);
				remainingDays--;
			}

			foreach (var evaluator in _evaluators)
			{
				evaluator.Add(reader, _storage.Count - 1, remainingDays, lastIndex);
			}
		}
		else
		{
			// The first row has nothing before it to fill from, so evaluators get only the reader.
			foreach (var evaluator in _evaluators)
			{
				evaluator.Add(reader);
			}
		}

		_storage.Add(date);
	}

	/// <summary>
	/// Disposing more than once has no effect; later calls return at once.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;

		Initialized = null;
		Changed = null;
		FieldsChanged = null;
		PropertyChanged = null;

		_real.Initialized -= OnInitialized;
		_real.Changed -= OnChanged;
		_real.FieldsChanged -= OnFieldsChanged;
		_real.PropertyChanged -= OnPropertyChanged;
		_real.TimeLine.Changed -= OnTimeLineChanged;

		_real.Dispose();
		_real = null!;
		_disposed = true;
	}
}
