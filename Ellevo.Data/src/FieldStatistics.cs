/*
 * Computes the minimum and maximum of one numeric field across a time series, with their times,
 * plus the mean and sample standard deviation, and keeps them current as the series changes. The
 * constructor picks a state maker for quantity or valuation readers, subscribes to the series'
 * Changed event and runs a full pass. Later changes recompute either everything or only the tail
 * from the changed time. Each row with a value adds a State snapshot of running totals to _states,
 * in series order, so a tail recompute can resume from the last snapshot before the change. The
 * final snapshot is copied into the public properties and PropertyChanged is raised.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using QuadeRex;
using QuadeRex.Collections;

#endregion

namespace Ellevo.Data
{
    /// <summary>
    /// Class that implements basic, descriptive statistics.
    /// </summary>
    public class FieldStatistics : IDisposable, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a critical error stops further recalculation.
        /// </summary>
        public event EventHandler CriticalErrorOccured;

        #endregion
        private readonly TimeSeries _timeSeries;
        /// <summary>
        /// One snapshot per row that produced a value, in iteration order; the last entry always
        /// holds the totals so far.
        /// </summary>
        private List<State> _states = new List<State>();

        /// <summary>
        /// Once set by an out-of-memory failure, it is never cleared, so every later recalculation
        /// returns at once.
        /// </summary>
        private bool _stopFurtherRecalculation = false;

        int _sdMultiplier = 1;

        private readonly StateMaker _stateMaker;

        /// <summary>
        /// Constructs a Field statistics for a given field over the Time Series.
        /// </summary>
        /// <param name="timeSeries">Time series instance.</param>
        /// <param name="field">Field name.</param>
        /// <param name="sdMultiplier">Multiplier to standard deviation.</param>
        public FieldStatistics(
            TimeSeries timeSeries,
            string field,
            int sdMultiplier = 1)
        {
            _timeSeries = timeSeries;
            _sdMultiplier = sdMultiplier;

            // With no field name, no state maker is made, nothing is subscribed and every
            // statistic stays null.
            if (field == null)
            {
                return;
            }

            var fld = _timeSeries.GetFieldByName(field);
            // A quantity reader is tried first, so a field offering both readers is treated as
            // quantities; if neither is found, the object stays inert like the null-field case.
            if (fld?.TryGetQuantityReaderHelper() is QuantityFieldReader quantityReader)
            {
                _stateMaker = new QuantityStateMaker(quantityReader);
            }
            else if (fld?.TryGetValuationReaderHelper() is ValuationFieldReader valuationFieldReader)
            {
                UsingValuations = true;
                _stateMaker = new ValuationStateMaker(valuationFieldReader);
            }

            if (_stateMaker != null)
            {
                _timeSeries.Changed += OnTimeSeriesChanged;
                Recalculate();
            }
        }

        /// <summary>
        /// Checks whether statistics are using valuations (double) or quantities.
        /// </summary>
        public bool UsingValuations { get; }

        /// <summary>
        /// Returns the minimum valuation value of the given field over the Time Series.
        /// </summary>
        public double? ValuationMin { get; private set; }

        /// <summary>
        /// Returns the minimum quantity value of the given field over the Time Series.
        /// </summary>
        public long? QuantityMin { get; private set; }

        /// <summary>
        /// Returns the time of the minimum value in the time-series.
        /// </summary>
        public DateTime? MinDate { get; private set; }

        /// <summary>
        /// Returns the maximum valuation value of the given field over the Time Series.
        /// </summary>
        public double? ValuationMax { get; private set; }

        /// <summary>
        /// Returns the maximum quantity value of the given field over the Time Series.
        /// </summary>
        public long? QuantityMax { get; private set; }

        /// <summary>
        /// Returns the time of the maximum value in the time-series.
        /// </summary>
        public DateTime? MaxDate { get; private set; }

        /// <summary>
        /// Returns the mean field value over the Time Series.
        /// </summary>
        public double? Mean { get; private set; }

        /// <summary>
        /// Returns the standard deviation of the given field over the Time Series.
        /// </summary>
        public double? StandardDeviation
        {
            get
            {
                // The stored value is the unscaled sample deviation; scaling happens on read. For
                // example, a stored 2.0 with multiplier 3 reads as 6.0, and null stays null.
                var value = _standardDeviation;
                var factor = _sdMultiplier;
                return value * factor;
            }
            set => _standardDeviation = value;
        }

        private double? _standardDeviation;

        /// <summary>
        /// Returns the multiplier for standard deviation.
        /// </summary>
        public int SDMultiplier
        {
            get => _sdMultiplier;
            set
            {
                _sdMultiplier = value;
                // Only the scaled deviation depends on the multiplier, so only that property is
                // announced.
                PropertyChanged?.Invoke(this, nameof(StandardDeviation));
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            PropertyChanged = null;
            _timeSeries.Changed -= OnTimeSeriesChanged;
        }

        #region Private Implementation

        private void Recalculate()
        {
            if (_stopFurtherRecalculation)
            {
                return;
            }

            _states.Clear();

            Recalculate(_timeSeries.GetIterator());
        }

        private void Recalculate(DateTime from)
        {
            if (_stopFurtherRecalculation)
            {
                return;
            }

            // Passing from minus one tick as the bound puts a snapshot stamped exactly at from
            // past the bound, so it is rebuilt along with every later one.
            _states.RemoveGreaterThan(state => state.Time, from.AddTicks(-1));

            Recalculate(_timeSeries.From(from));
        }

        private void Recalculate(Iterator<FieldReader> iterator)
        {
            // Resumes from the last surviving snapshot; with none, the default State (count 0,
            // mean 0, no min or max) starts the pass fresh.
            State state = _states.Count > 0 ? _states.Last() : default;

            foreach (var fieldReader in iterator.AsEnumerable())
            {
                try
                {
                    // Rows without a value add no snapshot, and the previous state carries on to
                    // the next row.
                    if (_stateMaker.TryMake(fieldReader, state, out var newState))
                    {
                        _states.Add(newState);
                        state = newState;
                    }
                }
                catch (OutOfMemoryException)
                {
                    // Dropping all snapshots frees their memory; the pass is abandoned rather than
                    // left partly done.
                    _states.Clear();
                    _stopFurtherRecalculation = true;
                    break;
                }
            }

            // Returning here leaves the public statistics at whatever values the last successful
            // pass set.
            if (_stopFurtherRecalculation)
            {
                CriticalErrorOccured?.Invoke(
                    this,
                    new CriticalErrorEventArgs(
                        "Statistics ran out of memory. We cannot provide accurate results due to the amount of data requested.",
                        typeof(OutOfMemoryException)));
                return;
            }

            QuantityMin = state.QuantityMin;
            ValuationMin = state.ValuationMin;
            MinDate = state.MinDate;
            ValuationMax = state.ValuationMax;
            QuantityMax = state.QuantityMax;
            MaxDate = state.MaxDate;

            // The mean needs at least one value; the deviation divides by K - 1, so it needs two.
            // With values 2 then 4: M goes 2 then 3, S goes 0 then 2, and the deviation is sqrt(2
            // / 1), about 1.414.
            Mean = state.K > 0
               ? state.M
               : (double?)null;
            StandardDeviation =
                state.K > 1
                    ? Math.Sqrt(state.S / (state.K - 1))
                    : (double?)null;

            if(PropertyChanged is not null)
              PropertyChanged.RaiseAllPropertiesChanged(this);
        }

        private void OnTimeSeriesChanged(object sender, TimeSeriesChangedEventArgs args)
        {
            // A reset gives no usable start time, so the whole series is recomputed from an empty
            // snapshot list.
            if (args.Reset)
            {
                Recalculate();
                return;
            }

            Recalculate(args.From);
        }

        #endregion
        #region Implementation Types

        private interface StateMaker
        {
            /// <summary>
            /// Returns false when the row has no value for the field; otherwise builds the next
            /// snapshot from last.
            /// </summary>
            bool TryMake(FieldReader reader, State last, out State state);
        }

        private sealed class ValuationStateMaker : StateMaker
        {
            private readonly FieldReaderHelper<double?> _fieldReader;

            public ValuationStateMaker(FieldReaderHelper<double?> readerHelper)
            {
                _fieldReader = readerHelper;
            }

            public bool TryMake(FieldReader reader, State last, out State state)
            {
                var valuation = _fieldReader.Get(reader);

                if (!valuation.HasValue)
                {
                    state = default;
                    return false;
                }

                double value = valuation.Value;

                // A missing previous min or max is replaced by the type's extreme, so the first
                // value always becomes both min and max. Because of the <= and >= tests, a tie
                // moves MinDate or MaxDate to the later row.
                state = new State
                {
                    Time = reader.Time,
                    ValuationMin = Math.Min(value, last.ValuationMin ?? double.MaxValue),
                    MinDate = value <= (last.ValuationMin ?? double.MaxValue) ? reader.Time : last.MinDate,
                    ValuationMax = Math.Max(value, last.ValuationMax ?? double.MinValue),
                    MaxDate = value >= (last.ValuationMax ?? double.MinValue) ? reader.Time : last.MaxDate,
                    QuantityMax = null,
                    QuantityMin = null
                };

                double oldM = last.M;
                int newK = last.K + 1;

                // Welford's running update: the mean moves by (value - oldM) / newK, and S adds
                // the product of the deviations from the old and new means. This avoids summing
                // squares of large values.
                state.M = last.M + ((value - oldM) / newK);
                state.S = last.S + (value - oldM) * (value - state.M);
                state.K = newK;

                return true;
            }
        }

        private sealed class QuantityStateMaker : StateMaker
        {
            private readonly FieldReaderHelper<long?> _fieldReader;

            public QuantityStateMaker(FieldReaderHelper<long?> readerHelper)
            {
                _fieldReader = readerHelper;
            }

            public bool TryMake(FieldReader reader, State last, out State state)
            {
                var quantity = _fieldReader.Get(reader);

                if (!quantity.HasValue)
                {
                    state = default;
                    return false;
                }

                long value = quantity.Value;

                // Same update as the valuation maker, but with long bounds; the long value is
                // promoted to double for the mean and S arithmetic.
                state = new State
                {
                    Time = reader.Time,
                    QuantityMin = Math.Min(value, last.QuantityMin ?? long.MaxValue),
                    MinDate = value <= (last.QuantityMin ?? long.MaxValue) ? reader.Time : last.MinDate,
                    QuantityMax = Math.Max(value, last.QuantityMax ?? long.MinValue),
                    MaxDate = value >= (last.QuantityMax ?? long.MinValue) ? reader.Time : last.MaxDate,
                    ValuationMax = null,
                    ValuationMin = null
                };

                double oldM = last.M;
                int newK = last.K + 1;

                state.M = last.M + ((value - oldM) / newK);
                state.S = last.S + (value - oldM) * (value - state.M);
                state.K = newK;

                return true;
            }
        }

        /// <summary>
        /// Time is the row time used to trim snapshots. K is the count of values, M the running
        /// mean and S the running sum of squared deviations from the mean.
        /// </summary>
        private struct State
        {
            public DateTime Time;
            public double? ValuationMin;
            public double? ValuationMax;
            public long? QuantityMin;
            public long? QuantityMax;
            public DateTime? MinDate;
            public DateTime? MaxDate;
            public double M;
            public double S;
            public int K;
        }

        #endregion
    }
}
