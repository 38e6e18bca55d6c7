/*
 * Presents a time series as an endless timeline of dates. The series' own point times are used
 * inside its range, and dates from the aggregation's date stream extend it before the first point
 * and after the last. The view subscribes to the series' change events and keeps a cached last
 * time, raising Changed and LastTimeChanged as the data or the aggregation moves. Each iterator
 * pairs a series iterator with a fresh date stream and tracks whether it stands left of, on, or
 * right of the data. A debug wrapper and Debugger.Break-based asserts check that steps are
 * strictly ordered and reversible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using QuadeRex;
using static System.Diagnostics.Debug;
namespace Ellevo.Data
{
    public class ViewTimeLine : TimeLine
    {
        /// <summary>
        /// The handler is attached before SetLastTime, so later series changes keep _lastTime
        /// current. No listener can exist yet, so the initial LastTimeChanged reaches nobody.
        /// </summary>
        public ViewTimeLine(TimeSeries timeSeries, Aggregation aggregation)
        {
            _timeSeries = timeSeries;
            _aggregation = aggregation;

            TimeSeriesEventHelper.SafeAddHandler(_timeSeries, new EventHandler<TimeSeriesChangedEventArgs>(OnTimeSeriesChanged));
            SetLastTime();
        }
        public DateTime LastTime => _lastTime;
        public Aggregation EffectiveAggregation
        {
            get 
            {
                return _aggregation;
            }
            // Listeners of both events run before SetLastTime, so during those callbacks LastTime
            // still reflects the old aggregation. Changed reports the full MinValue–MaxValue range
            // because every date may shift.
            set 
            {
                _aggregation = value;            
                EffectiveAggregationChanged?.Invoke(this);
                Changed?.Invoke(this, DateTime.MinValue, DateTime.MaxValue);
                SetLastTime();
            }
        }
        public event Action<TimeLine, DateTime, DateTime> Changed;
        public event Action<TimeLine> LastTimeChanged;
        public event Action<TimeLine> EffectiveAggregationChanged;
        public Iterator<DateTime> From(DateTime dt) => GetIterator(dt);
        /// <summary>
        /// Parameterless iteration starts at the cached last time, not at the start of the series.
        /// </summary>
        public Iterator<DateTime> GetIterator() => GetIterator(_lastTime);
        public IEnumerator<DateTime> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(TimeLine other) => other == this;
        /// <summary>
        /// The _disposed flag makes repeated calls no-ops. A new delegate over the same method and
        /// target compares equal, so SafeRemoveHandler can match the one added in the constructor.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            TimeSeriesEventHelper.SafeRemoveHandler(_timeSeries, new EventHandler<TimeSeriesChangedEventArgs>(OnTimeSeriesChanged));

            _timeSeries = null;
            Changed = null;
            LastTimeChanged = null;
            _disposed = true;
        }
        #region Private
        private Iterator<DateTime> GetIterator(DateTime dt) => GetIteratorCore(dt);
        /// <summary>
        /// Picks the iterator's start date from where FromEx leaves the series iterator. On head,
        /// meaning no point at or before dt was found, it advances to the first point and starts at
        /// dt normalized to the stream. On an exact match it starts at dt.
        /// </summary>
        private Iterator<DateTime> GetIteratorCore(DateTime dt)
        {
            var ds = TimeLineUtilities.GetDateStream(_aggregation);
            var iterator = _timeSeries.FromEx(dt);
            if (iterator.IsOnHead)
            {
                iterator.MoveNext();
                return new MyIterator(iterator, ds, ds.Normalize(dt));
            }
            else if (iterator.Current.Time == dt)
            {
                return new MyIterator(iterator, ds, dt);
            }
            else
            {
                // dt falls between points. The probe forward and back restores the iterator, and
                // the timeline snaps to the earlier point's time, not to dt.
                if (iterator.MoveNext())
                {
                    iterator.MovePrev();
                    return new MyIterator(iterator, ds, iterator.Current.Time);
                }
                else
                {
                    // dt lies past the last point. It takes the stream date for dt if that is not
                    // before the last point, else the next stream date, so the start never
                    // precedes the data.
                    var t = ds.Normalize(dt);
                    if (t >= iterator.Current.Time)
                        return new MyIterator(iterator, ds, t);
                    else
                        return new MyIterator(iterator, ds, ds.Next(t));
                }
            }
        }
        /// <summary>
        /// A change whose From and To both equal the cached last time raises no Changed event, but
        /// the last time is still recomputed.
        /// </summary>
        private void OnTimeSeriesChanged(object sender, TimeSeriesChangedEventArgs args)
        {
            if (args.From != _lastTime || args.To != _lastTime)
                Changed?.Invoke(this, args.From, args.To);
            SetLastTime();
        }
        /// <summary>
        /// Aligns the series' final position to the current aggregation's stream through
        /// TimeIterator. LastTimeChanged fires only when that aligned time actually differs from
        /// the cached one.
        /// </summary>
        private void SetLastTime()
        {
            var it = _timeSeries.FromEx(DateTime.MaxValue);
            var it2 = new TimeIterator(it, TimeLineUtilities.GetDateStream(_aggregation));
            if (it2.Current != _lastTime)
            {
                _lastTime = it2.Current;
                LastTimeChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Walks the series points while they last and steps by the date stream outside them.
        /// Position records whether _time is before the first point (Left), on a point (In) or
        /// after the last (Right). MoveNext and MovePrev always return true, so the timeline never
        /// ends.
        /// </summary>
        private class MyIterator : Iterator<DateTime>
        {
            private readonly Iterator<TimeReader> _iterator;
            private Position _position;
            private DateTime _time;
            private readonly DateStream _dateStream;
            private enum Position { Left, In, Right };

            /// <summary>
            /// The initial position is chosen by comparing time with the series iterator's current
            /// point. A head iterator, meaning no data, counts as Left.
            /// </summary>
            public MyIterator(Iterator<TimeReader> iterator, DateStream dateStream, DateTime time)
            {
                _iterator = iterator;
                _dateStream = dateStream;
                _time = time;
                if (_iterator.IsOnHead)
                {
                    _position = Position.Left;
                }
                else if (_time == _iterator.Current.Time)
                {
                    _position = Position.In;
                }
                else if (_time < _iterator.Current.Time)
                {
                    _position = Position.Left;
                }
                else
                {
                    _position = Position.Right;
                }
            }
            public bool IsOnHead => false;
            public DateTime Current => _time;
            object IEnumerator.Current => Current;
            /// <summary>
            /// Builds on _iterator.Copy() instead of the shared instance, so stepping the copy does
            /// not move this iterator.
            /// </summary>
            public Iterator<DateTime> Copy() => new MyIterator(_iterator.Copy(), _dateStream, _time);
            public void Dispose()
            {
                _iterator.Dispose();
            }
            public bool MoveNext()
            {
                // With no current point the iterator moves purely by the date stream.
                if (_iterator.IsOnHead)
                {
                    _time = _dateStream.Next(_time);
                }
                else
                {
                    switch (_position)
                    {
                        // Stepping toward the first point clamps to it. If the stream gives t1 < p
                        // < t2 for first point p, stepping from t1 yields t2, which is replaced by
                        // p, and the position becomes In.
                        case Position.Left:
                            _time = _dateStream.Next(_time);
                            if (_time >= _iterator.Current.Time)
                            {
                                _time = _iterator.Current.Time;
                                _position = Position.In;
                            }
                            break;
                        case Position.In:
                            if (_iterator.MoveNext())
                            {
                                _time = _iterator.Current.Time;
                            }
                            else
                            {
                                // Past the last point L the time becomes the first stream date
                                // strictly after L. If L normalizes to L itself or earlier, one
                                // more Next is taken.
                                _time = _dateStream.Normalize(_iterator.Current.Time);
                                if (_time <= _iterator.Current.Time)
                                    _time = _dateStream.Next(_time);
                                _position = Position.Right;
                            }
                            break;
                        case Position.Right:
                            _time = _dateStream.Next(_time);
                            break;
                    }
                }
                return true;
            }
            /// <summary>
            /// Mirrors MoveNext, clamping onto the last point when coming back from the right.
            /// </summary>
            public bool MovePrev()
            {
                if (_iterator.IsOnHead)
                {
                    _time = _dateStream.Previous(_time);
                }
                else
                {
                    switch (_position)
                    {
                        case Position.Left:
                            _time = _dateStream.Previous(_time);
                            break;
                        case Position.In:
                            // On head means the iterator was on the first point. It is moved back
                            // onto that point so later Left steps can compare against it. The time
                            // becomes the normalized date, or one step earlier when that equals
                            // the point, so it lies strictly left.
                            _iterator.MovePrev();
                            if (_iterator.IsOnHead)
                            {
                                _iterator.MoveNext();
                                _time = _dateStream.Normalize(_iterator.Current.Time);
                                if (_time == _iterator.Current.Time)
                                    _time = _dateStream.Previous(_time);
                                _position = Position.Left;
                            }
                            else
                            {
                                _time = _iterator.Current.Time;
                            }
                            break;
                        case Position.Right:
                            // Stepping back to or past the last point snaps onto it and re-enters
                            // the data.
                            _time = _dateStream.Previous(_time);
                            if (_time <= _iterator.Current.Time)
                            {
                                _time = _iterator.Current.Time;
                                _position = Position.In;
                            }
                            break;
                    }
                }
                return true;
            }
            public void Reset() => throw new NotSupportedException();

            /// <summary>
            /// Conditional("DEBUG") drops calls to this method unless DEBUG is defined. It steps
            /// the iterator back and then forward once.
            /// </summary>
            [Conditional("DEBUG")]
            private static void Debug_AssertIteratorIsOnFirstItem(Iterator<TimeReader> iterator)
            {
                iterator.MovePrev();
                iterator.MoveNext();
            }
        }
        /// <summary>
        /// Wraps another timeline iterator and checks every step. Each move must go strictly
        /// forward or backward and be exactly undone by the opposite move.
        /// </summary>
        private class MyDebugIterator : Iterator<DateTime>
        {
            private readonly Iterator<DateTime> _iterator;

            public MyDebugIterator(Iterator<DateTime> iterator)
            {
                _iterator = iterator;
                Assert(!_iterator.IsOnHead);
            }
            public bool IsOnHead => _iterator.IsOnHead;
            public DateTime Current => _iterator.Current;
            object IEnumerator.Current => _iterator.Current;
            public Iterator<DateTime> Copy() => new MyDebugIterator(_iterator.Copy());
            public void Dispose()
            {
                _iterator.Dispose();
            }
            /// <summary>
            /// Moves forward, back and forward again, so it ends one step ahead of where it began.
            /// The moves sit inside Assert calls and still run when the checks pass.
            /// </summary>
            public bool MoveNext()
            {
                var dt1 = _iterator.Current;
                Assert(_iterator.MoveNext());
                var dt2 = _iterator.Current;
                Assert(dt2 > dt1);
                Assert(_iterator.MovePrev());
                Assert(_iterator.Current == dt1);
                Assert(_iterator.MoveNext());
                Assert(_iterator.Current == dt2);
                return true;
            }
            public bool MovePrev()
            {
                var dt2 = _iterator.Current;
                Assert(_iterator.MovePrev());
                var dt1 = _iterator.Current;
                Assert(dt1 < dt2);
                Assert(_iterator.MoveNext());
                Assert(_iterator.Current == dt2);
                Assert(_iterator.MovePrev());
                Assert(_iterator.Current == dt1);
                return true;
            }
            public void Reset() => throw new NotSupportedException();
        }
        /// <summary>
        /// Class members are found before using-static imports, so this Assert hides Debug.Assert
        /// inside the class. Its argument is evaluated in every build, and a failure breaks into
        /// the debugger instead of raising an assertion dialog.
        /// </summary>
        private static void Assert(bool b)
        {
            if (!b)
                Debugger.Break();
        }
        /// <summary>
        /// After breaking it re-runs the failing operation, so it can be stepped through in the
        /// debugger.
        /// </summary>
        private static void Assert(bool b, Action repeat)
        {
            if (!b)
            {
                Debugger.Break();
                repeat();
            }
        }
        private TimeSeries _timeSeries;
        private Aggregation _aggregation;
        private DateTime _lastTime;
        private bool _disposed;
        #endregion Private
    }
}
