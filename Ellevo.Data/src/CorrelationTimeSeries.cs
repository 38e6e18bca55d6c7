/*
 * Computes a rolling correlation coefficient between one numeric field of each of two time series
 * and exposes it as a series with a single output field. The outer class holds the two inputs and
 * their value readers. It hands out a nested iterator only when both inputs report stable, and an
 * empty iterator otherwise. The iterator walks both inputs in merged time order and keeps the most
 * recent paired samples in a circular buffer. It also keeps running sums, so each step swaps one
 * sample in and one out and updates the coefficient without rescanning the window. Positioning
 * first aligns the two inputs on a common time, then fills the window backward from there or, if
 * that fails, forward.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    [DebuggerDisplay("{ToString()}")]
    public class CorrelationTimeSeries : TimeSeriesMultiWrapperBase
    {
        /// <summary>
        /// The only field this series exposes. The iterator's readers match requests against this
        /// exact instance.
        /// </summary>
        private static readonly Field<double?> __outputField = new CustomField<double?>(
            "Correlation",
            FieldDataType.Valuation,
            "Correlation Coefficient",
            FieldRole.None,
            null,
            "CORR");

        private static readonly Field<double?>[] __outputFields = {
            __outputField
        };

        /// <summary>
        /// Captured at construction so ToString can still name both inputs while the series is
        /// disposing or disposed.
        /// </summary>
        private readonly string _constituentSeriesStrings;
        /// <summary>
        /// Null when the named field cannot be found or gives no valuation reader. Every x then
        /// reads as null, every sample counts as invalid, and every record's value is null.
        /// </summary>
        private readonly FieldReaderHelper<double?> _inputField1Reader;
        private readonly FieldReaderHelper<double?> _inputField2Reader;
        /// <summary>
        /// Window length in samples. The constructor always overwrites the initial value.
        /// </summary>
        private readonly int _samples = 10;

        public CorrelationTimeSeries(TimeSeries timeSeries1, TimeSeries timeSeries2, string inputField1,
            string inputField2, int samples) : base(new[] {timeSeries1, timeSeries2})
        {
            ExceptionHelpers.ThrowIfNull(timeSeries1, "timeSeries1");
            ExceptionHelpers.ThrowIfNull(timeSeries2, "timeSeries2");
            _constituentSeriesStrings = $"{timeSeries1} <-> {timeSeries2}";

            _inputField1Reader = timeSeries1.TryFindNumericFieldWithFallback(inputField1)?.TryGetValuationReaderHelper();
            _inputField2Reader = timeSeries2.TryFindNumericFieldWithFallback(inputField2)?.TryGetValuationReaderHelper();
            // With one sample, xx = x² − 1·x² = 0, so Calculate would always return null; the
            // window is therefore kept at two or more samples.
            _samples = Math.Max(samples, 2);
        }

        public override TimeLine TimeLine
        {
            get
            {
                // Reports the first input's timeline; the second input's timeline is not
                // consulted.
                VerifyAccess();
                return Real.First().TimeLine;
            }
        }

        public override Field DefaultField => __outputField;

        public override IEnumerable<Field> AvailableFields => __outputFields;

        private Field GetInputField(TimeSeries timeSeries, Field inputField)
        {
            if (inputField == Fields.Default)
            {
                return timeSeries.DefaultField;
            }

            if (!timeSeries.AvailableFields.Contains(inputField))
            {
                return timeSeries.DefaultField;
            }

            return inputField;
        }

        public override Iterator<FieldReader> From(DateTime dateTime)
        {
            var ts1 = RealInternal[0];
            var ts2 = RealInternal[1];
            // If either input is not stable, the caller gets an empty iterator rather than a
            // partially computed correlation.
            return ts1.IsStable() && ts2.IsStable()
                ? new CorrelationTimeSeriesIterator(ts1.From(dateTime), _inputField1Reader, ts2.From(dateTime),
                    _inputField2Reader, _samples)
                : EmptyIterator<FieldReader>.Instance;
        }

        public override Iterator<FieldReader> GetIterator()
        {
            var ts1 = RealInternal[0];
            var ts2 = RealInternal[1];
            return ts1.IsStable() && ts2.IsStable()
                ? new CorrelationTimeSeriesIterator(ts1.GetIterator(), _inputField1Reader, ts2.GetIterator(),
                    _inputField2Reader, _samples)
                : EmptyIterator<FieldReader>.Instance;
        }

        public override string ToString()
        {
            // The prefix reflects the lifecycle state, and the constituent text stays available in
            // every state.
            if (IsAlive)
            {
                return $"CorrelationTimeSeries({_constituentSeriesStrings})";
            }

            if (IsDisposing)
            {
                return $"DISPOSING(CorrelationTimeSeries({_constituentSeriesStrings}))";
            }

            return $"DISPOSED(CorrelationTimeSeries({_constituentSeriesStrings}))";
        }

        [DebuggerDisplay("CorrelationTimeSeriesIterator: {ToString()}")]
        private sealed class CorrelationTimeSeriesIterator : Iterator<FieldReader>, FieldReader, TimeReader, FieldValueReader
        {
            private readonly Iterator<FieldReader> _input1;
            private readonly Iterator<FieldReader> _input2;
            private readonly FieldReaderHelper<double?> _inputField1Reader;
            private readonly FieldReaderHelper<double?> _inputField2Reader;

            private readonly int _sampleSize;

            /// <summary>
            /// Capacity equals the window size. Forward steps append at the end and backward steps
            /// insert at the front.
            /// </summary>
            private readonly CircularList<Sample> _samplesBuffer;
            /// <summary>
            /// Number of samples in the window that lack x or y. BuildRecord compares it against
            /// 30% of the window size.
            /// </summary>
            private int _invalidSampleCounter;
            /// <summary>
            /// Running sums for the window. Null until the first full recomputation, after which
            /// steps update it incrementally.
            /// </summary>
            private DataPoint? _currentDataPoint;
            /// <summary>
            /// Latest emitted record. Null means the iterator is on head.
            /// </summary>
            private Record? _result;

            public CorrelationTimeSeriesIterator(Iterator<FieldReader> input1,
                FieldReaderHelper<double?> inputField1Reader, Iterator<FieldReader> input2,
                FieldReaderHelper<double?> inputField2Reader, int sampleSize)
            {
                _input1 = input1;
                _inputField1Reader = inputField1Reader;
                _input2 = input2;
                _inputField2Reader = inputField2Reader;
                _sampleSize = sampleSize;
                _samplesBuffer = new CircularList<Sample>(sampleSize);
                // When both inputs already sit on an element, the window is built immediately.
                // Otherwise the first MoveNext builds it.
                if (!_input1.IsOnHead && !_input2.IsOnHead)
                {
                    Initialize();
                }
            }

            #region Iterator implementation

            /// <summary>
            /// Being on head depends only on whether a record has been produced, not on the inputs'
            /// positions.
            /// </summary>
            public bool IsOnHead => !_result.HasValue;

            public FieldReader Current => this;

            [Conditional("DEBUG")]
            private void VerifyIterator()
            {
                if (IsOnHead)
                {
                    throw new InvalidOperationException("Can't take current element from iterator that is on head");
                }
            }

            object System.Collections.IEnumerator.Current => Current;

            /// <summary>
            /// The first move builds the whole window. Later moves slide it by one merged input
            /// step.
            /// </summary>
            public bool MoveNext()
            {
                if (IsOnHead)
                {
                    return Initialize();
                }

                return StepForward();
            }

            /// <summary>
            /// Returns false from head without touching the inputs, so backward iteration cannot
            /// start from head.
            /// </summary>
            public bool MovePrev()
            {
                return !IsOnHead && StepBackward();
            }

            /// <inheritdoc />
            public Iterator<FieldReader> Copy()
            {
                // The copies are moved to the current record's time, and the new iterator rebuilds
                // its window from there in its constructor. The copy therefore recomputes its
                // state instead of sharing this buffer.
                var input1 = _input1.Copy();
                var input2 = _input2.Copy();
                if (!IsOnHead)
                {
                    var time = Current.Time;
                    AlignInputToTime(input1, time);
                    AlignInputToTime(input2, time);
                }

                return new CorrelationTimeSeriesIterator(input1, _inputField1Reader, input2, _inputField2Reader,
                    _sampleSize);
            }

            /// <summary>
            /// The invalid-sample counter is left as is here because both fill methods zero it
            /// before refilling.
            /// </summary>
            private void ResetResults()
            {
                _currentDataPoint = null;
                _result = null;
                _samplesBuffer.Clear();
            }

            #endregion

            #region IEnumerator<FieldReader> implementation

            /// <summary>
            /// Resets the inputs first, so the next MoveNext goes through Initialize from the
            /// beginning.
            /// </summary>
            public void Reset()
            {
                _input1.Reset();
                _input2.Reset();
                ResetResults();
            }

            #endregion

            #region IDisposable implementation

            /// <summary>
            /// Disposes both inputs, which this iterator treats as owned, including the copies made
            /// by Copy.
            /// </summary>
            public void Dispose()
            {
                _input1.Dispose();
                _input2.Dispose();
                ResetResults();
            }

            #endregion

            public override string ToString()
            {
                return $"CorrelationTimeSeriesIterator({_input2} <-> {_input1})";
            }

            /// <summary>
            /// Advances whichever input is behind until the times match, or until the lagging input
            /// would pass the other. In that case it steps the lagging input back one, leaving it
            /// on its last element before the leader. Example: input1 at 3, input2 over 1, 2, 4;
            /// input2 moves to 2, then 4 &gt; 3, so it steps back to 2 and returns true with inputs
            /// at (3, 2).
            /// </summary>
            private static bool AlignInputs(Iterator<FieldReader> input1, Iterator<FieldReader> input2)
            {
                var in1 = input1.TryGetCurrent();
                if (in1 != null)
                {
                    var in2 = input2.TryGetCurrent();
                    if (in2 != null)
                    {
                        var time1 = in1.Time;
                        var time2 = in2.Time;
                        while (in1 != null && in2 != null)
                        {
                            if (time1 == time2)
                            {
                                return true;
                            }

                            if (time1 > time2)
                            {
                                // If input2 runs out, time2 is its last position, or default on
                                // head, and input1 is moved to meet that time instead.
                                in2 = TryGetNext(input2, out time2);
                                if (in2 == null)
                                {
                                    return AlignInputToTime(input1, time2);
                                }

                                if (time2 > time1)
                                {
                                    return input2.MovePrev();
                                }
                            }
                            else
                            {
                                in1 = TryGetNext(input1, out time1);
                                if (in1 == null)
                                {
                                    return AlignInputToTime(input2, time1);
                                }

                                if (time1 > time2)
                                {
                                    return input1.MovePrev();
                                }
                            }
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Moves input back until it is at or before t2, or forward until it is at or after t2.
            /// Returns false only if the input leaves its data along the way or had no current
            /// element.
            /// </summary>
            private static bool AlignInputToTime(Iterator<FieldReader> input, DateTime t2)
            {
                var current = input.TryGetCurrent();
                if (current == null)
                {
                    return false;
                }

                var t1 = current.Time;
                var compare = DateTime.Compare(t1, t2);
                if (compare > 0)
                {
                    for (; current != null && t1 > t2; current = TryGetPrev(input, out t1))
                    {
                    }
                }
                else if (compare < 0)
                {
                    for (; current != null && t1 < t2; current = TryGetNext(input, out t1))
                    {
                    }
                }

                return current != null;
            }

            /// <summary>
            /// Keeps the counter in step with a one-in, one-out change to the window.
            /// </summary>
            private void UpdateInvalidSampleCounter(in Sample oldSample, in Sample newSample)
            {
                _invalidSampleCounter -= oldSample.hasInvalidData ? 1 : 0;
                _invalidSampleCounter += newSample.hasInvalidData ? 1 : 0;
            }

            /// <summary>
            /// Replaces oldSample with newSample in the running sums. Invalid samples contribute
            /// zero to every sum and are left out of n.
            /// </summary>
            private static DataPoint UpdateDataPoint(in DataPoint prevDataPoint, in Sample oldSample, in Sample newSample)
            {
                // n counts valid samples. The net change is +1 when an invalid sample leaves and a
                // valid one enters, −1 in the reverse case, and 0 when both have the same
                // validity, which matches removing and adding valid samples.
                var n = prevDataPoint.n;
                n += oldSample.hasInvalidData ? 1 : 0;
                n -= newSample.hasInvalidData ? 1 : 0;

                var vny0 = oldSample.hasInvalidData ? 0.0 : oldSample.x.Value;
                var vny1 = oldSample.hasInvalidData ? 0.0 : oldSample.y.Value;
                var vpy0 = newSample.hasInvalidData ? 0.0 : newSample.x.Value;
                var vpy1 = newSample.hasInvalidData ? 0.0 : newSample.y.Value;

                // Receives the previous count and the new count so UpdateAverage can rebuild the
                // old total before dividing by the new one.
                var medianX = UpdateAverage(prevDataPoint.medianX, vny0, vpy0, prevDataPoint.n, n);
                var medianY = UpdateAverage(prevDataPoint.medianY, vny1, vpy1, prevDataPoint.n, n);
                // Σx², Σy² and Σxy are plain running sums, so subtracting the outgoing terms and
                // adding the incoming ones keeps them exact apart from rounding.
                var sumOfSquaresX = prevDataPoint.sumOfSquaresX - vny0 * vny0 + vpy0 * vpy0;
                var sumOfSquaresY = prevDataPoint.sumOfSquaresY - vny1 * vny1 + vpy1 * vpy1;
                var sumOfProducts = prevDataPoint.sumOfProducts - vny0 * vny1 + vpy0 * vpy1;

                return new DataPoint(n, medianX, medianY, sumOfSquaresX, sumOfSquaresY, sumOfProducts);
            }

            /// <summary>
            /// Full recomputation over the buffer, used after a fill or when no running sums exist
            /// yet. medianX and medianY end up as the average of the valid x and y values, or 0
            /// when none are valid.
            /// </summary>
            private static DataPoint CalculateDataPoint(CircularList<Sample> samples)
            {
                var medianX = 0.0;
                var medianY = 0.0;
                var sumOfSquaresX = 0.0;
                var sumOfSquaresY = 0.0;
                var sumOfProducts = 0.0;
                var n = 0;
                for (var i = 0; i < samples.Count; i++)
                {
                    var sample = samples[i];
                    if (!sample.hasInvalidData)
                    {
                        var x = sample.x.Value;
                        var y = sample.y.Value;
                        medianX += x;
                        medianY += y;
                        sumOfSquaresX += x * x;
                        sumOfSquaresY += y * y;
                        sumOfProducts += x * y;
                        n++;
                    }
                }

                if (n > 0)
                {
                    medianX /= n;
                    medianY /= n;
                }

                return new DataPoint(n, medianX, medianY, sumOfSquaresX, sumOfSquaresY, sumOfProducts);
            }

            /// <summary>
            /// Used when stepping backward. Both current values are paired and stamped with the
            /// later of the two input times. A null field reader leaves its value null.
            /// </summary>
            private Sample GetPrevSample(FieldReader in1, FieldReader in2)
            {
                var v1 = _inputField1Reader?.Get(in1);
                var v2 = _inputField2Reader?.Get(in2);
                var compare = DateTime.Compare(in1.Time, in2.Time);
                if (compare >= 0)
                {
                    return new Sample(v1, v2, in1.Time);
                }

                return new Sample(v1, v2, in2.Time);
            }

            /// <summary>
            /// Used when stepping forward. When times differ, only the earlier input supplies a
            /// fresh value, and the other value is carried from lastSample. The sample is stamped
            /// with that earlier time.
            /// </summary>
            private Sample GetNextSample(FieldReader in1, FieldReader in2, Sample lastSample)
            {
                var v1 = _inputField1Reader?.Get(in1);
                var v2 = _inputField2Reader?.Get(in2);
                var compare = DateTime.Compare(in1.Time, in2.Time);
                if (compare == 0)
                {
                    return new Sample(v1, v2, in1.Time);
                }

                if (compare < 0)
                {
                    return new Sample(v1, lastSample.y, in1.Time);
                }

                return new Sample(lastSample.x, v2, in2.Time);
            }

            private Record BuildRecord(DateTime time, in DataPoint data)
            {
                // The record counts as valid only while invalid samples are fewer than 30% of the
                // window. Example: a window of 10 allows up to 2 invalid samples (2 < 3). A window
                // of 2 allows none (any count ≥ 1 exceeds 0.6).
                var valid = _invalidSampleCounter < _sampleSize * 0.3;
                var value = valid ? data.Calculate() : (double?) null;
                return new Record(value, time);
            }

            /// <summary>
            /// Returns null if either input is on head. Otherwise it adds a sample at the front of
            /// the window.
            /// </summary>
            private Record? BuildPrevRecord(Iterator<FieldReader> input1, Iterator<FieldReader> input2)
            {
                if (input1.IsOnHead || input2.IsOnHead)
                {
                    return null;
                }

                // Read before Insert; the update logic treats it as the sample leaving the back of
                // the window.
                var oldSample = _samplesBuffer.Last;
                var newSample = GetPrevSample(input1.Current, input2.Current);
                _samplesBuffer.Insert(newSample);

                return UpdateAndBuildRecord(oldSample, newSample);
            }

            private Record? BuildNextRecord(Iterator<FieldReader> input1, Iterator<FieldReader> input2)
            {
                if (input1.IsOnHead || input2.IsOnHead)
                {
                    return default;
                }

                // Read before Add; the update logic treats it as the sample leaving the front of
                // the window.
                var oldSample = _samplesBuffer.First;
                var newSample = GetNextSample(input1.Current, input2.Current, _samplesBuffer.Last);
                _samplesBuffer.Add(newSample);

                return UpdateAndBuildRecord(oldSample, newSample);
            }

            /// <summary>
            /// The record is always stamped with the newest sample's time, whichever direction the
            /// window moved.
            /// </summary>
            private Record UpdateAndBuildRecord(in Sample oldSample, in Sample newSample)
            {
                UpdateInvalidSampleCounter(oldSample, newSample);
                // Uses the cheap incremental update once sums exist. Otherwise it scans the whole
                // buffer.
                if (_currentDataPoint.HasValue)
                {
                    _currentDataPoint = UpdateDataPoint(_currentDataPoint.Value, oldSample, newSample);
                }
                else
                {
                    _currentDataPoint = CalculateDataPoint(_samplesBuffer);
                }

                return BuildRecord(_samplesBuffer.Last.dateTime, _currentDataPoint.Value);
            }

            /// <summary>
            /// Builds a full window ending at the inputs' current position by stepping back one
            /// merged step per sample. Returns false if the inputs run out before the buffer
            /// reaches capacity.
            /// </summary>
            private bool FillBufferBackward(CircularList<Sample> sampleBuffer, Iterator<FieldReader> input1,
                Iterator<FieldReader> input2)
            {
                if (input1.IsOnHead || input2.IsOnHead)
                {
                    return false;
                }

                // These readers are captured once and read again after every move of the inputs.
                var current1 = input1.Current;
                var current2 = input2.Current;

                var requestedSampleSize = sampleBuffer.Capacity;
                _invalidSampleCounter = 0;
                for (var i = 0; i < requestedSampleSize; i++)
                {
                    // The first sample uses the current position. Each later sample first moves
                    // the later input back, or both if their times are equal.
                    if (i > 0 && !MoveInputsBackward())
                    {
                        return false;
                    }

                    var sample = GetPrevSample(current1, current2);
                    sampleBuffer.Insert(sample);
                    _invalidSampleCounter += sample.hasInvalidData ? 1 : 0;
                }

                _currentDataPoint = CalculateDataPoint(sampleBuffer);

                return sampleBuffer.Count == requestedSampleSize;
            }

            /// <summary>
            /// Builds a full window starting at the inputs' current position by stepping forward
            /// one merged step per sample.
            /// </summary>
            private bool FillBufferForward(CircularList<Sample> sampleBuffer, Iterator<FieldReader> input1, Iterator<FieldReader> input2)
            {
                if (input1.IsOnHead || input2.IsOnHead)
                {
                    return false;
                }

                var current1 = input1.Current;
                var current2 = input2.Current;

                var requestedSampleSize = sampleBuffer.Capacity;
                // The fallback sample has null values, so a first step whose input times differ
                // carries a null forward and counts as invalid. Its timestamp is never read.
                var lastSample = sampleBuffer.Count > 0 ? sampleBuffer.First : new Sample(DateTime.Now);
                _invalidSampleCounter = 0;
                for (var i = 0; i < requestedSampleSize; i++)
                {
                    if (i > 0 && !MoveInputsForward())
                    {
                        return false;
                    }

                    lastSample = GetNextSample(current1, current2, lastSample);
                    sampleBuffer.Add(lastSample);
                    _invalidSampleCounter += lastSample.hasInvalidData ? 1 : 0;
                }

                _currentDataPoint = CalculateDataPoint(sampleBuffer);

                return sampleBuffer.Count == requestedSampleSize;
            }

            /// <summary>
            /// Tries backward first so the first record covers the data up to the aligned position.
            /// Forward filling is the fallback when too little history exists before it.
            /// </summary>
            private bool Initialize()
            {
                if (!InitializeBackward() && !InitializeForward())
                {
                    return false;
                }

                _result = BuildRecord(_samplesBuffer.Last.dateTime, _currentDataPoint.Value);
                return true;
            }

            private bool InitializeBackward()
            {
                return AlignInputs(_input1, _input2) && FillBufferBackward(_samplesBuffer, _input1, _input2);
            }

            private bool InitializeForward()
            {
                return AlignInputs(_input1, _input2) && FillBufferForward(_samplesBuffer, _input1, _input2);
            }

            /// <summary>
            /// Moves the inputs until both are strictly after the newest sample's time, then
            /// appends one sample. Example: with the newest sample at 6 and inputs at 6 and 8,
            /// input1 advances, say to 9, and the next sample is stamped 8 with a fresh y and a
            /// carried x.
            /// </summary>
            private bool StepForward()
            {
                // From head, MoveInputsForward starts both inputs. If only one is on head, it
                // returns false.
                if (_input1.IsOnHead || _input2.IsOnHead)
                {
                    if (!MoveInputsForward())
                    {
                        return false;
                    }
                }

                var prevEndTime = _samplesBuffer.Last.dateTime;
                // Each pass advances only the earlier input, or both when their times are equal,
                // so the two series are consumed in merged time order.
                while (_input1.Current.Time <= prevEndTime || _input2.Current.Time <= prevEndTime)
                {
                    if (!MoveInputsForward())
                    {
                        return false;
                    }
                }

                _result = BuildNextRecord(_input1, _input2);
                return true;
            }

            /// <summary>
            /// Mirror of StepForward. It moves the inputs until both are strictly before the oldest
            /// sample's time, then prepends one sample.
            /// </summary>
            private bool StepBackward()
            {
                if (_input1.IsOnHead || _input2.IsOnHead)
                {
                    return false;
                }

                var prevStartTime = _samplesBuffer.First.dateTime;
                while (_input1.Current.Time >= prevStartTime || _input2.Current.Time >= prevStartTime)
                {
                    if (!MoveInputsBackward())
                    {
                        return false;
                    }
                }

                _result = BuildPrevRecord(_input1, _input2);
                return true;
            }

            /// <summary>
            /// Advances the input with the earlier time, or both when equal. When both are on head,
            /// comp stays 0 so both start together.
            /// </summary>
            private bool MoveInputsForward()
            {
                var comp = 0;
                var bothOnHead = _input1.IsOnHead && _input2.IsOnHead;
                if (!bothOnHead)
                {
                    var in1 = _input1.TryGetCurrent();
                    var in2 = _input2.TryGetCurrent();
                    if (in1 == null || in2 == null)
                    {
                        return false;
                    }

                    comp = DateTime.Compare(in1.Time, in2.Time);
                }

                if (comp == 0)
                {
                    var result = _input1.MoveNext();
                    // The non-short-circuit & makes sure input2 is advanced even if input1 fails.
                    result &= _input2.MoveNext();
                    return result;
                }

                if (comp < 0)
                {
                    return _input1.MoveNext();
                }

                return _input2.MoveNext();
            }

            /// <summary>
            /// Moves back the input with the later time, or both when equal. It fails if either
            /// input is on head.
            /// </summary>
            private bool MoveInputsBackward()
            {
                if (_input1.IsOnHead || _input2.IsOnHead)
                {
                    return false;
                }

                var comp = DateTime.Compare(_input1.Current.Time, _input2.Current.Time);
                if (comp == 0)
                {
                    var result = _input1.MovePrev();
                    result &= _input2.MovePrev();
                    return result;
                }

                if (comp > 0)
                {
                    return _input1.MovePrev();
                }

                return _input2.MovePrev();
            }

            #region TimeReader implementation

            /// <summary>
            /// Reading Time off head throws rather than returning a default time.
            /// </summary>
            DateTime TimeReader.Time => _result?.dateTime ?? throw new InvalidOperationException("Unable to read $Time in CorrelationTimeSeries iterator (invalid position).");

            /// <summary>
            /// Only the correlation field read as double? is supported. The value is null on head
            /// or when the window was not valid enough.
            /// </summary>
            T FieldValueReader.Get<T>(Field<T> field)
            {
                if ((Field) field == __outputField && typeof(T) == typeof(double?))
                {
                    return (T) (object) _result?.value;
                }

                throw new ArgumentException("Unknown field: " + field);
            }

            object FieldValueReader.GetSlow(Field field)
            {
                if (field == __outputField)
                {
                    return _result?.value;
                }

                throw new ArgumentException("Unknown field: " + field);
            }

            #endregion

            /// <summary>
            /// Wraps the iterator's TryGetNext. On failure, time is the iterator's remaining
            /// position, or default on head, for callers that align to it.
            /// </summary>
            private static FieldReader TryGetNext(Iterator<FieldReader> iterator, out DateTime time)
            {
                var current = iterator.TryGetNext();
                if (current != null)
                {
                    time = current.Time;
                    return current;
                }

                time = iterator.IsOnHead ? default : iterator.Current.Time;
                return null;
            }

            private static FieldReader TryGetPrev(Iterator<FieldReader> iterator, out DateTime time)
            {
                var current = iterator.TryGetPrev();
                if (current != null)
                {
                    time = current.Time;
                    return current;
                }

                time = iterator.IsOnHead ? default : iterator.Current.Time;
                return null;
            }

            /// <summary>
            /// Rebuilds the old total as average × oldCount, applies the swap, and divides by
            /// newCount. Example: average 3 over 2 values (total 6), outgoing invalid (0), incoming
            /// 5 gives (6 + 5) / 3 ≈ 3.67. A newCount of 0 gives 0.
            /// </summary>
            private static double UpdateAverage(double? average, double oldValue, double newValue,
                int oldCount, int newCount)
            {
                if (average.HasValue)
                {
                    return newCount == 0 ? 0.0 : (average.Value * oldCount + (newValue - oldValue)) / newCount;
                }

                return newValue;
            }

            /// <summary>
            /// One paired observation. It is invalid when either side is null, and invalid samples
            /// are excluded from the sums and from n.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private readonly struct Sample
            {
                public readonly double? x;
                public readonly double? y;
                public readonly long time;
                public readonly bool hasInvalidData;

                public Sample(DateTime time) : this(null, null, time)
                {
                }

                public Sample(double? x, double? y, DateTime time)
                {
                    this.x = x;
                    this.y = y;
                    // Time is kept as a UTC file-time tick count, so dateTime comes back with Kind
                    // Utc, and a Local time is converted to UTC on the way in.
                    this.time = time.ToFileTimeUtc();
                    hasInvalidData = !x.HasValue || !y.HasValue;
                }
                public DateTime dateTime => DateTime.FromFileTimeUtc(time);
            }

            /// <summary>
            /// The emitted output: a possibly null coefficient and its time, stored the same way as
            /// in Sample.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private readonly struct Record
            {
                public readonly double? value;
                public readonly long time;

                public Record(double? value, DateTime time)
                {
                    this.value = value;
                    this.time = time.ToFileTimeUtc();
                }

                public DateTime dateTime => DateTime.FromFileTimeUtc(time);
            }

            /// <summary>
            /// Running statistics for the window. medianX and medianY hold the averages of the
            /// valid values, and the sums cover the same valid samples.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private readonly struct DataPoint
            {
                public readonly int n;
                public readonly double medianX;
                public readonly double medianY;
                public readonly double sumOfSquaresX;
                public readonly double sumOfSquaresY;
                public readonly double sumOfProducts;

                public DataPoint(int n, double medianX, double medianY, double sumOfSquaresX, double sumOfSquaresY, double sumOfProducts)
                {
                    this.n = n;
                    this.medianX = medianX;
                    this.medianY = medianY;
                    this.sumOfSquaresX = sumOfSquaresX;
                    this.sumOfSquaresY = sumOfSquaresY;
                    this.sumOfProducts = sumOfProducts;
                }

                public double? Calculate()
                {
                    // xx and yy are n times the variance: Σx² − n·mean². Example: x = 1, 2, 3
                    // gives 14 − 3·4 = 2.
                    var xx = sumOfSquaresX - n * medianX * medianX;
                    var yy = sumOfSquaresY - n * medianY * medianY;
                    // A flat series has no defined correlation. Both flat gives null, and only one
                    // flat gives 0.
                    if (xx == 0.0 || yy == 0.0)
                    {
                        return xx == 0.0 && yy == 0.0 ? null : new double?(0.0);
                    }

                    var sqrt = Math.Sqrt(xx * yy);
                    // Rounding can make xx·yy slightly negative, and that case yields null instead
                    // of NaN.
                    if (double.IsNaN(sqrt))
                    {
                        return null;
                    }

                    var corr = (sumOfProducts - n * medianX * medianY) / sqrt;

                    // Clamped to [−1, 1] against rounding. Example: x = 1, 2, 3 and y = 2, 4, 6
                    // give (28 − 3·2·4) / √(2·8) = 4/4 = 1.
                    return corr > 1 ? new double?(1) : corr < -1 ? new double?(-1) : corr;
                }
            }
        }
    }
}
