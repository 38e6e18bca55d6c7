/*
 * Presents an existing time series resampled onto a caller-supplied list of timestamps, filling
 * each requested time from the source points around it. Make wraps the source and also exposes a
 * field-set id when the source offers one. The constructor keeps only the requested times that
 * fall between the source's first and last points. Iteration pairs two source iterators: a left
 * one on the nearest point at or before the current time, and a right one on the nearest point at
 * or after it. InterpolateIterator reads field values from both according to the fill type, and
 * metadata and status calls are forwarded to the wrapped series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Ui
{
    internal class SharedTimesFillingProxy
        : TimeSeries
    {
        /// <summary>
        /// Wrapped series, owned by this proxy, since Dispose disposes it.
        /// </summary>
        private readonly TimeSeries _real;
        /// <summary>
        /// Requested times clipped to the source's range; BinarySearch in From and the index scans
        /// in InterpolateIterator assume this list is ascending.
        /// </summary>
        private readonly List<DateTime> _times;
        private readonly DataFillingFillType _fillType;


        private SharedTimesFillingProxy(TimeSeries input, IEnumerable<DateTime> times, DataFillingFillType fillType)
        {
            _real = input;
            _fillType = fillType;

            // Positioning at a far-future date lands on the source's last point; an iterator still
            // on head means the source is empty, so _times stays empty and every iterator handed
            // out later is empty.
            using (Iterator<FieldReader> rightIt = input.From(new DateTime(2200, 1, 1)))
            {
                if (!rightIt.IsOnHead)
                {
                    DateTime firstDate;
                    DateTime lastDate;
                    using (Iterator<FieldReader> leftIt = input.GetIterator())
                    {
                        // MoveNext from head lands on the first point, which gives the lower bound
                        // of the range.
                        leftIt.MoveNext();
                        firstDate = leftIt.Current.Time;
                        lastDate = rightIt.Current.Time;


                        // Times outside [firstDate, lastDate] are dropped, so each kept time lies
                        // on a source point or between two; with source points at 9:00 and 12:00,
                        // requests for 8:00, 10:00 and 13:00 keep only 10:00.
                        _times = new List<DateTime>(times.Where(x => firstDate <= x && x <= lastDate));
                    }
                }
                else
                {
                    _times = new List<DateTime>();
                }
            }
        }

        public static SharedTimesFillingProxy Make(TimeSeries input, IEnumerable<DateTime> times, DataFillingFillType fillType)
        {
            // The subclass is chosen so that callers checking for WithFieldSetId still find it on
            // the proxy.
            WithFieldSetId idProvider = input.TryGetWithFieldSetId();
            if (idProvider != null)
                return new WithFieldSetIdImpl(input, times, fillType, idProvider);
            else
                return new SharedTimesFillingProxy(input, times, fillType);
        }

        public TimeLine TimeLine
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Returns an iterator positioned on the last kept time at or before dt, or on head when dt
        /// precedes all of them.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            if (_times.Count == 0) return EmptyIterator<FieldReader>.Instance;

            int pos = _times.BinarySearch(dt);
            // When dt is absent, BinarySearch returns the complement of the insertion index; for
            // times [t0, t1, t2] and dt between t1 and t2 it returns ~2, and ~(~2) - 1 = 1 selects
            // t1.
            if (pos < 0)
                pos = ~pos - 1; // previous


            if (pos >= 0)
            {
                // Both source iterators start at the source point for _times[pos]; the right one
                // is moved forward when that point is earlier than the target, so the pair
                // brackets the target time.
                Iterator<FieldReader> leftIt = _real.From(_times[pos]);
                Iterator<FieldReader> rightIt = _real.From(_times[pos]);
                if (rightIt.Current.Time < _times[pos])
                {
                    rightIt.MoveNext();
                }

                // The bracketing source times are converted to indices in _times, which are the
                // anchors the iterator uses to measure interpolation ratios.
                int leftPos = _times.BinarySearch(leftIt.Current.Time);
                int rightPos = _times.BinarySearch(rightIt.Current.Time);

                return new InterpolateIterator(_times, leftIt, rightIt, leftPos, rightPos, pos, _fillType);
            }
            else
            {
                // dt is earlier than every kept time, so an on-head iterator is returned and its
                // first MoveNext yields the first kept time.
                return this.GetIterator();
            }
        }

        public IEnumerable<Field> AvailableFields
        {
            get { return _real.AvailableFields; }
        }

        public Field DefaultField
        {
            get { return _real.DefaultField; }
        }

        public event EventHandler<TimeSeriesChangedEventArgs> Changed;

        public event EventHandler<FieldsChangedEventArgs> FieldsChanged;

        /// <summary>
        /// Disposing the proxy disposes the wrapped series as well.
        /// </summary>
        public void Dispose()
        {
            _real.Dispose();
        }

        public Iterator<FieldReader> GetIterator()
        {
            if (_times.Count == 0) return EmptyIterator<FieldReader>.Instance;
            var leftIt = _real.GetIterator();
            var rightIt = _real.GetIterator();
            // Positions of -1 put the iterator and both anchors on head; the first MoveNext brings
            // them onto the first source point.
            return new InterpolateIterator(_times, leftIt, rightIt, -1, -1, -1, _fillType);
        }

        public System.Collections.Generic.IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        public SynchronizationStatus Status
        {
            get { return _real.Status; }
        }

        public string ErrorMessage
        {
            get { return _real.ErrorMessage; }
        }

        public bool IsInitialized
        {
            get { return true; }
        }

        /// <summary>
        /// Subscriptions are discarded; IsInitialized always returns true.
        /// </summary>
        public event EventHandler<TimeSeriesChangedEventArgs> Initialized
        {
            add {}
            remove { }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #region Iterator

        /// <summary>
        /// Walks _times by index _pos while keeping _leftPos and _rightPos as the indices of the
        /// source points under _leftIt and _rightIt, with _leftPos &lt;= _pos &lt;= _rightPos; when
        /// _pos sits on a source point, both anchors share it. The iterator is its own FieldReader,
        /// so Current reflects the position after each move.
        /// </summary>
        private class InterpolateIterator : Iterator<FieldReader>, FieldReader
        {
            private readonly List<DateTime> _times;
            private readonly Iterator<FieldReader> _leftIt;
            private readonly Iterator<FieldReader> _rightIt;
            /// <summary>
            /// Delegates are stored in typed fields so Get&lt;T&gt; can cast them through object to
            /// Func&lt;T, T, int, int, T&gt; once T is known to match.
            /// </summary>
            private static readonly Func<double?, double?, int, int, double?> InterpolateDoublesFunc = InterpolateDoubles;
            private static readonly Func<long?, long?, int, int, long?> __interpolateLongsFunc = InterpolateLongs;
            private int _leftPos;
            private int _rightPos;
            private int _pos;
            private readonly DataFillingFillType _fillType;

            public InterpolateIterator(List<DateTime> times, Iterator<FieldReader> left, Iterator<FieldReader> right, int leftPos, int rightPos, int pos, DataFillingFillType fillType)
            {
                _times = times;
                _leftIt = left;
                _rightIt = right;
                _leftPos = leftPos;
                _rightPos = rightPos;
                _pos = pos;
                _fillType = fillType;
            }

            /// <summary>
            /// Steps back one kept time and returns false on reaching head, where all three
            /// positions end at -1.
            /// </summary>
            public bool MovePrev()
            {
                if (_pos >= 0)
                {
                    // Strictly between anchors, only _pos moves; when it reaches the left anchor,
                    // the right iterator steps back onto the same source point.
                    if (_leftPos < _pos)
                    {
                        _pos--;

                        if (_leftPos == _pos)
                        {
                            _rightIt.MovePrev();
                            _rightPos = _leftPos;
                        }

                        return _pos != -1;
                    }
                    else
                    {
                        // Sitting on a source point, the left iterator steps back to the previous
                        // source point and _leftPos is scanned down to its index, while the right
                        // iterator stays put as the new right anchor; the && stops the scan at -1
                        // before a head iterator is read.
                        _leftIt.MovePrev();
                        _pos--;

                        do
                        {
                            --_leftPos;
                        } while (_leftPos >= 0 && _leftIt.Current.Time != _times[_leftPos]);


                        // Adjacent source points, e.g. _leftPos 2 and old _pos 3: _pos is now 2,
                        // so the right iterator also moves back onto that point.
                        if (_leftPos == _pos)
                        {
                            _rightPos = _pos;
                            _rightIt.MovePrev();
                        }

                        return _pos != -1;
                    }
                }
                else
                    return false;
            }

            public bool IsOnHead
            {
                get { return _pos < 0; }
            }

            /// <summary>
            /// Copies both source iterators and all positions, so advancing the copy leaves this
            /// iterator where it was.
            /// </summary>
            public Iterator<FieldReader> Copy()
            {
                return new InterpolateIterator(_times, _leftIt.Copy(), _rightIt.Copy(), _leftPos, _rightPos, _pos, _fillType);
            }

            /// <summary>
            /// The Conditional attribute removes calls to this check outside DEBUG builds.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG")]
            private void VerifyIterator()
            {
                if (IsOnHead)
                {
                    ExceptionHelpers.ThrowInvalidOperation("Can't take current element from iterator that is on head");
                }
            }

            public FieldReader Current
            {
                get { return this; }
            }

            public void Dispose()
            {
                _leftIt.Dispose();
                _rightIt.Dispose();
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // With source points at indices 0 and 3, moving from index 0 (anchors 0/0) puts
                // the right anchor on 3, moving to index 2 leaves the anchors alone, and moving to
                // index 3 brings the left anchor to 3; at the last kept time nothing moves and
                // false is returned.
                if (_pos < _times.Count - 1)
                {
                    _pos++;
                    // _pos passed the right anchor, so the right iterator advances to the next
                    // source point and _rightPos is scanned forward until _times holds that
                    // point's time.
                    if (_pos > _rightPos)
                    {
                        _rightIt.MoveNext();

                        do
                        {
                            ++_rightPos;
                        } while (_times[_rightPos] != _rightIt.Current.Time);


                        // The new right point is at _pos itself, so the left iterator joins it and
                        // both anchors coincide.
                        if (_rightPos == _pos)
                        {
                            _leftIt.MoveNext();
                            _leftPos = _rightPos;
                        }
                    }
                    else if (_pos == _rightPos)
                    {
                        // _pos reached the right anchor from between points, so the left iterator
                        // catches up to it.
                        _leftIt.MoveNext();
                        _leftPos = _rightPos;
                    }

                    return true;
                }
                return false;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// FillForward returns the left source value and FillBackward the right one; any other
            /// fill type interpolates linearly by index distance in _times, not by elapsed time.
            /// </summary>
            T FieldValueReader.Get<T>(Field<T> field)
            {
                var leftValue = _leftIt.Current.Get(field);
                var rightValue = _rightIt.Current.Get(field);

                if (_fillType == DataFillingFillType.FillForward)
                    return leftValue;

                if (_fillType == DataFillingFillType.FillBackward)
                    return rightValue;


                // On a source point both sides hold the same point, which also keeps ratioBottom
                // from being zero below.
                if (_leftPos == _rightPos)
                    return leftValue;


                // Example: left 10 at index 2, right 20 at index 6 and _pos 3 give ratio 1/4, so a
                // double field yields 12.5 and a long field 12.
                int ratioTop = _pos - _leftPos;
                int ratioBottom = _rightPos - _leftPos;

                if (typeof(T) == typeof(double?))
                {
                    return ((Func<T, T, int, int, T>)(object)InterpolateDoublesFunc)(leftValue, rightValue, ratioTop, ratioBottom);
                }

                if (typeof(T) == typeof(long?))
                {
                    return ((Func<T, T, int, int, T>)(object)__interpolateLongsFunc)(leftValue, rightValue, ratioTop, ratioBottom);
                }

                // Types other than double? and long? are filled forward.
                return leftValue;
            }

            /// <summary>
            /// Applies the same rules as Get&lt;T&gt; to boxed values, dispatching on field.Type.
            /// </summary>
            object FieldValueReader.GetSlow(Field field)
            {
                var leftValue = _leftIt.Current.GetSlow(field);
                var rightValue = _rightIt.Current.GetSlow(field);

                if (_fillType == DataFillingFillType.FillForward)
                    return leftValue;

                if (_fillType == DataFillingFillType.FillBackward)
                    return rightValue;


                if (_leftPos == _rightPos)
                    return leftValue;


                int ratioTop = _pos - _leftPos;
                int ratioBottom = _rightPos - _leftPos;

                if (field.Type == typeof(double?))
                {
                    return InterpolateDoubles((double?)leftValue, (double?)rightValue, ratioTop, ratioBottom);
                }

                if (field.Type == typeof(long?))
                {
                    return InterpolateLongs((long?)leftValue, (long?)rightValue, ratioTop, ratioBottom);
                }


                return leftValue;
            }

            DateTime TimeReader.Time
            {
                // On head _pos is -1, so the List indexer throws.
                get { return _times[_pos]; }
            }


            /// <summary>
            /// Multiplying before dividing applies the ratio in one step; when one side is null the
            /// other is returned, and null when both are.
            /// </summary>
            private static double? InterpolateDoubles(double? left, double? right, int ratioTop, int ratioBottom)
            {
                if (left.HasValue && right.HasValue)
                    return left.Value + (right.Value - left.Value) * ratioTop / ratioBottom;
                return left ?? right;
            }

            private static long? InterpolateLongs(long? left, long? right, int ratioTop, int ratioBottom)
            {
                // Integer division truncates toward zero, so 10 to 20 at ratio 1/4 gives 12.
                if (left.HasValue && right.HasValue)
                    return left.Value + (right.Value - left.Value) * ratioTop / ratioBottom;
                return left ?? right;
            }
        }

        #endregion

        /// <summary>
        /// Proxy variant that also reports the source's field-set id.
        /// </summary>
        private sealed class WithFieldSetIdImpl : SharedTimesFillingProxy, WithFieldSetId
        {
            private readonly WithFieldSetId _idProvider;

            public WithFieldSetIdImpl(TimeSeries input, IEnumerable<DateTime> times, DataFillingFillType fillType, WithFieldSetId fieldSetIdProvider)
                : base(input, times, fillType)
            {
                // A null provider throws here.
                ExceptionHelpers.ThrowIfNull(fieldSetIdProvider, "fieldSetIdProvider");
                _idProvider = fieldSetIdProvider;
            }

            FieldSetId WithFieldSetId.Id
            {
                get { return _idProvider.Id; }
            }
        }
    }
}
