/*
 * Keeps a sliding window of the newest records of another time series in memory and serves them
 * back as a time series of its own. The buffer is built lazily by walking the wrapped series
 * backward from its newest record, and it is kept in ascending time order. When the wrapped series
 * reports a change, the buffer is patched in place. A reset, a status change or a field change
 * drops the buffer so that the next read rebuilds it. Readers get RecordsBackIterator objects that
 * index straight into that buffer. The wrapper subscribes to the wrapped series when it is
 * constructed, and in Dispose it unsubscribes from it and disposes it.
 */
using QuadeRex;
using Ellevo.Data.TimeSeriesSupport;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Functional;

namespace Ellevo.Data
{
    /// <summary>
    /// Proxy that exposes at most RecordsBack of the wrapped series' latest records. The
    /// constructor is private, so instances come from Make.
    /// </summary>
    [DebuggerDisplay("RecordsBackTimeSeries: {ToString()}")]
    public class RecordsBackTimeSeries : TimeSeries, IDisposable, ITimeSeriesProxy
    {
        /// <summary>
        /// Cursor over a buffer list in which position -1 means before the first element (head).
        /// Current returns the iterator itself, so a FieldReader taken from it always reads the
        /// element the iterator is on now, not the one it was on when Current was read.
        /// </summary>
        [DebuggerDisplay("RecordsBackIterator: {ToString()}")]
        private sealed class RecordsBackIterator : Iterator<FieldReader>, FieldReader
        {
            /// <summary>
            /// Shared with the owning series, not copied. In-place updates to the buffer show
            /// through, while a rebuilt buffer is a new list this iterator does not see.
            /// </summary>
            private readonly IList<RealizedFields> _list;

            /// <summary>
            /// Position that Reset returns to; it is -1 for iterators made by the one-argument
            /// constructor.
            /// </summary>
            private readonly int _startPosition;

            private int _position;

            /// <summary>
            /// Cached element at Position. EnsureCurrent fills it on first read, and it is cleared
            /// whenever Position changes.
            /// </summary>
            private RealizedFields _current;

            public RecordsBackIterator(IList<RealizedFields> list) : this(list, -1, -1) { }
            /// <summary>
            /// Starts at position and also resets to it, so Copy yields an iterator whose Reset
            /// returns to where the original stood.
            /// </summary>
            public RecordsBackIterator(IList<RealizedFields> list, int position) : this(list, position, position) { }
            private RecordsBackIterator(IList<RealizedFields> list, int startPosition, int position)
            {
                _list = list;
                _startPosition = startPosition;
                _position = position;
            }

            public bool IsOnHead
            {
                get { return Position == -1; }
            }

            public FieldReader Current
            {
                get { return this; }
            }

            private int Position
            {
                get { return _position; }
                // Only a real move invalidates the cache; setting the same value keeps the cached
                // record.
                set
                {
                    if (value != _position)
                    {
                        _current = null;
                        _position = value;
                    }
                }
            }

            [Conditional("DEBUG")]
            private void VerifyIterator()
            {
                if (Position < 0)
                {
                    throw new InvalidOperationException("Cannot take current element from iterator that is on head.");
                }
                if (Position >= _list.Count)
                {
                    throw new InvalidOperationException("Cannot take current element from iterator that is on tail.");
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            /// <summary>
            /// Advances up to the last index, Count - 1. From head this moves to 0; on an empty
            /// list it returns false and stays on head.
            /// </summary>
            public bool MoveNext()
            {
                var position = Position;
                if (position < _list.Count - 1)
                {
                    Position = position + 1;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Steps back one place and stops at -1. Returns true only while still on an element,
            /// so moving back from index 0 lands on head and returns false, and further calls stay
            /// there.
            /// </summary>
            public bool MovePrev()
            {
                var position = Position;
                if (position >= 0)
                {
                    Position = position - 1;
                }
                return Position > -1;
            }

            public Iterator<FieldReader> Copy()
            {
                return new RecordsBackIterator(_list, Position);
            }

            public void Reset()
            {
                Position = _startPosition;
            }

            public void Dispose()
            {}

            /// <summary>
            /// On head there is no element to read, so it prints Head instead of a time.
            /// </summary>
            public override string ToString()
            {
                return IsOnHead ? "Head" : EnsureCurrent().Time.ToString();
            }

            /// <summary>
            /// Indexes the list with the current Position, so reading only makes sense while the
            /// iterator is on an element.
            /// </summary>
            private RealizedFields EnsureCurrent()
            {
                return _current ?? (_current = _list[Position]);
            }

            DateTime TimeReader.Time
            {
                get { return EnsureCurrent().Time; }
            }

            T FieldValueReader.Get<T>(Field<T> field)
            {
                return EnsureCurrent().Get(field);
            }

            object FieldValueReader.GetSlow(Field field)
            {
                return EnsureCurrent().GetSlow(field);
            }
        }

        /// <summary>
        /// Wrapped series. This object disposes it in Dispose.
        /// </summary>
        private readonly TimeSeries _real;

        /// <summary>
        /// Maximum number of records kept. Zero is allowed and yields an empty buffer.
        /// </summary>
        private readonly int _recordCount;

        private readonly Aggregation _aggregation;

        private readonly ViewTimeLine _timeLine;

        /// <summary>
        /// Created lazily by EnsureFieldReaders. It is set to null whenever fields or status
        /// change, so it is rebuilt against the new field set.
        /// </summary>
        private AvailableFieldsReaders _fieldReaders;

        /// <summary>
        /// Newest records in ascending time order. Null means not built yet or invalidated, and
        /// EnsureBuffer rebuilds it on the next read.
        /// </summary>
        private CircularList<RealizedFields> _buffer;

        private bool _isDisposed;

        /// <summary>
        /// A negative count is rejected before any subscription, so a failed construction leaves no
        /// handler attached. Dispose removes the same four handlers added here.
        /// </summary>
        private RecordsBackTimeSeries(TimeSeries real, int recordCount, Aggregation aggregation)
        {
            if (recordCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(recordCount), "Record count must be a non-negative value.");
            }

            _real = real ?? throw new ArgumentNullException(nameof(real));
            _recordCount = recordCount;
            _aggregation = aggregation;
            _buffer = null;
            _fieldReaders = null;

            _real.Initialized += OnRealInitialized;
            _real.Changed += OnRealChanged;
            _real.FieldsChanged += OnRealFieldsChanged;
            _real.PropertyChanged += OnRealPropertyChanged;

            _timeLine = new ViewTimeLine(this, _aggregation);
        }

        /// <summary>
        /// Returns the subclass when the wrapped series exposes a field set id, so the proxy
        /// forwards that id; otherwise it returns the plain class.
        /// </summary>
        public static RecordsBackTimeSeries Make(TimeSeries timeSeries, int recordCount, Aggregation aggregation)
        {
            var wf = timeSeries.TryGetWithFieldSetId();

            return wf != null ? 
                new WithFieldSetIdImpl(timeSeries, recordCount, aggregation, wf) : 
                new RecordsBackTimeSeries(timeSeries, recordCount, aggregation);
        }

        public SynchronizationStatus Status
        {
            get { return _real.Status; }
        }

        public string ErrorMessage
        {
            get { return _real.ErrorMessage; }
        }

        public IEnumerable<Field> AvailableFields
        {
            get { return _real.AvailableFields; }
        }

        public Field DefaultField
        {
            get { return _real.DefaultField; }
        }

        public TimeLine TimeLine
        {
            get { return _timeLine; }
        }

        public int RecordsBack
        {
            get { return _recordCount; }
        }

        public Aggregation Aggregation
        {
            get { return _aggregation; }
        }

        public TimeSeries Real
        {
            get { return _real; }
        }

        public bool IsInitialized
        {
            get { return _real.IsInitialized; }
        }

        public  event EventHandler<TimeSeriesChangedEventArgs> Initialized;
        public  event EventHandler<TimeSeriesChangedEventArgs> Changed;
        public  event EventHandler<FieldsChangedEventArgs> FieldsChanged;
        public  event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only a status change invalidates the cached readers and buffer. Every property change is
        /// forwarded with the same arguments.
        /// </summary>
        private void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
            {
                _fieldReaders = null;
                _buffer = null;
            }
            OnPropertyChanged(e);
        }

        /// <summary>
        /// Field changes drop both caches and are re-raised with this object as the source.
        /// </summary>
        private void OnRealFieldsChanged(object sender, FieldsChangedEventArgs e)
        {
            _fieldReaders = null;
            _buffer = null;
            OnFieldsChanged(new FieldsChangedEventArgs(this));
        }

        private AvailableFieldsReaders EnsureFieldReaders()
        {
            return _fieldReaders ?? (_fieldReaders = new AvailableFieldsReaders(_real));
        }

        /// <summary>
        /// Locates dt in the ascending buffer. An exact match returns its index. Otherwise the
        /// result is negative, and callers read it as the complement of the index where dt would
        /// go: before the first record gives -1 (~0), and after the last of three records gives ~3
        /// (-4). With times 10, 20, 30, dt 10 returns 0 and dt 30 returns 2 without searching.
        /// </summary>
        private static int FindPosition(CircularList<RealizedFields> list, DateTime dt)
        {
            var count = list.Count;
            if (count <= 0)
            {
                return -1;
            }

            var head = list.First.Time;
            if (dt < head)
            {
                return -1;
            }
            if (dt == head)
            {
                return 0;
            }

            var tail = list.Last.Time;
            if (dt == tail)
            {
                return list.Count - 1;
            }
            if (dt > tail)
            {
                return ~list.Count;
            }

            return list.BinarySearch(0, list.Count, dt, bar => bar.Time, Comparer<DateTime>.Default);
        }

        private bool AppendRecord(RealizedFields record)
        {
            if (record != null)
            {
                _buffer.Add(record);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records arrive newest first from a backward walk, so they are added from the end of the
        /// list to keep the buffer ascending. Returns false for null or empty input so the caller
        /// can fall back to the single record.
        /// </summary>
        private bool AppendNewRecordsReversed(IList<RealizedFields> newRecords)
        {
            if (newRecords != null && newRecords.Count > 0)
            {
                for (var i = newRecords.Count - 1; i >= 0; i--)
                {
                    AppendRecord(newRecords[i]);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads records newer than from, walking back from the iterator's position, and appends
        /// them in ascending order, taking at most _recordCount. maxUpdateTime becomes the newest
        /// one read. Example: the buffer ends at 30 and the iterator is on 50 with 40 before it. It
        /// reads 50, then 40, then reaches 30 and stops, so it appends 40 and 50, returns 2 and
        /// leaves the iterator on 30.
        /// </summary>
        private int AppendNewRecords(Iterator<FieldReader> backwardsIter, DateTime from, ref DateTime maxUpdateTime)
        {
            // Nothing is appended when the real series is empty, the window size is zero, or its
            // latest record is not newer than the buffer's last.
            if (backwardsIter.IsOnHead || _recordCount <= 0 || backwardsIter.Current.Time <= from)
            {
                return 0;
            }

            var fieldReader = backwardsIter.Current;
            var leftCount = _recordCount;
            while (leftCount > 0)
            {
                var record = new RealizedFields(fieldReader, EnsureFieldReaders());
                maxUpdateTime = record.Time;
                leftCount--;
                // Created only when a second record is found, so a single new record needs no
                // list.
                List<RealizedFields> addRecords = null;
                while (leftCount > 0 && backwardsIter.MovePrev())
                {
                    fieldReader = backwardsIter.Current;
                    if (fieldReader.Time <= from)
                    {
                        break;
                    }

                    if (addRecords == null)
                    {
                        addRecords = new List<RealizedFields>(8) { record };
                    }
                    addRecords.Add(new RealizedFields(fieldReader, EnsureFieldReaders()));
                    leftCount--;
                }

                if (AppendNewRecordsReversed(addRecords) == true)
                {
                    return addRecords.Count;
                }
                if (AppendRecord(record) == true)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Walks the buffer back from position in step with the iterator. A record with the same
        /// time is updated in place. A different time means the buffer is out of step, so that slot
        /// is replaced, and from then on the walk no longer stops at from. It re-syncs older slots
        /// until the buffer start or the real series' head. Returns how many slots were written.
        /// </summary>
        private int UpdateExistingRecords(Iterator<FieldReader> backwardsIter, DateTime from, int position, ref DateTime maxUpdateTime)
        {
            if (backwardsIter.IsOnHead)
            {
                return 0;
            }

            int totalCount = 0;
            var onlyUpdate = true;
            var changedReaders = EnsureFieldReaders();
            while (position >= 0)
            {
                var fieldReader = backwardsIter.Current;
                var time = fieldReader.Time;
                // While every slot has matched, records older than the change range need no
                // update.
                if (time < from && onlyUpdate)
                {
                    break;
                }

                if (time > maxUpdateTime)
                {
                    maxUpdateTime = time;
                }

                var rec = _buffer[position];
                if (rec.Time == time)
                {
                    rec.UpdateFrom(fieldReader, changedReaders);
                }
                else
                {
                    onlyUpdate = false;
                    _buffer[position] = new RealizedFields(fieldReader, changedReaders);
                }

                position--;
                totalCount++;
                if (backwardsIter.MovePrev() == false)
                {
                    break;
                }
            }

            return totalCount;
        }

       /// <summary>
       /// Fills free capacity by inserting older records ahead of the buffer's first, reading from
       /// the iterator's position backward. It stops at from or at the real series' head and
       /// returns how many were inserted.
       /// </summary>
       private int InsertOlderRecords(Iterator<FieldReader> backwardsIter, DateTime from)
       {
            if (backwardsIter.IsOnHead)
            {
                return 0;
            }

            int totalCount = 0;
            var changedReaders = EnsureFieldReaders();
            while (_buffer.Count < _recordCount)
            {
                var fieldReader = backwardsIter.Current;
                var time = fieldReader.Time;
                if (time < from)
                {
                    break;
                }

                _buffer.Insert(new RealizedFields(fieldReader, changedReaders));
                totalCount++;
                if (backwardsIter.MovePrev() == false)
                {
                    break;
                }
            }

            return totalCount;
        }

        /// <summary>
        /// Applies a change over from..to to the buffer in four steps. It appends records newer
        /// than the buffer, updates or replaces records inside the range, fills free capacity with
        /// older ones, and trims when the real series runs out early. It then raises Changed for
        /// the affected range.
        /// </summary>
        private void Update(DateTime from, DateTime to)
        {
            if (_buffer.Count == 0)
            {
                return;
            }

            var lowerTime = _buffer.First.Time;
            // A change that ends before the oldest buffered record does not touch the window.
            if (lowerTime > to)
            {
                return;
            }

            var maxUpdateTime = _buffer.Last.Time;
            // Start of the reported range, clipped to the oldest buffered record.
            var realTime = MathEx.Max(lowerTime, from);

            // The iterator starts at to, and each step below moves it backward. The steps must run
            // in this order because each one continues where the previous one left off.
            using (var backwardsIter = _real.From(to))
            {
                int position = FindPosition(_buffer, to);
                // to is past the newest buffered record. If records were appended, the whole
                // window is reported from the previous oldest record, and position points at the
                // record that was last before appending.
                if (~position == _buffer.Count)
                {
                    var appendCount = AppendNewRecords(backwardsIter, maxUpdateTime, ref maxUpdateTime);
                    if (appendCount > 0)
                    {
                        realTime = lowerTime;
                    }
                    position = _buffer.Count - appendCount - 1;
                }
                else if (position < 0)
                {
                    // to falls between two records, so take the one before it. With times 10, 20,
                    // 30 and to 25, the search gives ~2 and position becomes 1, the record at 20.
                    position = ~position - 1;
                }

                // Records still expected from position backward: slots 0..position plus any free
                // capacity. With capacity 5, 5 records and position 4, this is 5.
                var leftCount = _recordCount - _buffer.Count + position + 1;

                if (position >= 0)
                {
                    // first, try to update elements in buffer from historical data
                    var totalCount = UpdateExistingRecords(backwardsIter, from, position, ref maxUpdateTime);
                    leftCount -= totalCount;
                }

                if (leftCount > 0 && _buffer.Count < _recordCount)
                {
                    // next, try to add history that we haven't got so far
                    var totalCount = InsertOlderRecords(backwardsIter, from);
                    leftCount -= totalCount;
                }

                // The real series ran out before the expected count was met, so the buffer's
                // oldest entries are trimmed. Example: capacity 5, 5 records, position 4, and only
                // 3 matched before head. leftCount is 2 and k = 5 - (5 - 2) = 2, so the two oldest
                // records go.
                if (leftCount > 0 && backwardsIter.IsOnHead)
                {
                    // last, try to shrink buffer if necessary
                    var k = _buffer.Count - (_recordCount - leftCount);
                    if (k > 0)
                    {
                        _buffer.TrimStart(k);
                        leftCount = 0;
                    }
                }

                // figure out start position for change event
                var count = _buffer.Count - _recordCount + leftCount;
                // count is the index of the oldest slot touched. Example: capacity 5, 5 records,
                // and 2 updated at positions 4 and 3 give leftCount 3, so count = 5 - 5 + 3 = 3.
                // An index at or past the end means nothing changed, so no event is raised.
                if (count >= _recordCount || count >= _buffer.Count)
                {
                    return;
                }

                if (count >= 0)
                {
                    // Widens the reported range back to that slot's time when it is older than
                    // from.
                    realTime = MathEx.Min(realTime, _buffer[count].Time);
                }
            }

            OnChanged(new TimeSeriesChangedEventArgs(this, realTime, maxUpdateTime));
        }

        /// <summary>
        /// Rebuilds from the newest record of the wrapped series backward, inserting each older
        /// record before those held so far until capacity is reached or the series ends. If the
        /// wrapped series is empty, no new buffer is created.
        /// </summary>
        private void ResetBuffer()
        {
            _buffer?.Clear();

            using (var backwardsIter = _real.From(DateTime.MaxValue))
            {
                if (backwardsIter.IsOnHead)
                {
                    return;
                }

                var fieldReaders = EnsureFieldReaders();
                if (_buffer == null)
                {
                    _buffer = new CircularList<RealizedFields>(_recordCount);
                }
                var buffer = _buffer;
                while (buffer.Count < _recordCount)
                {
                    buffer.Insert(new RealizedFields(backwardsIter.Current, fieldReaders));
                    if (backwardsIter.MovePrev() == false)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Both caches are dropped and the buffer is rebuilt at once. If fewer records than the
        /// capacity are available, an iterator is requested just before the oldest record and
        /// disposed immediately; the returned iterator itself is never read.
        /// </summary>
        private void OnRealInitialized(object sender, TimeSeriesChangedEventArgs e)
        {
            _fieldReaders = null;
            _buffer = null;
            var buf = EnsureBuffer();
            if (buf.Count < _recordCount)
            {
                var record = buf.FirstOrDefault();
                if (record != null)
                {
                    _real.From(record.Time.AddMilliseconds(-1)).Dispose();
                }
            }

            Initialized?.Invoke(this, new TimeSeriesChangedEventArgs(this));
        }

        /// <summary>
        /// A reset, or a change before any buffer exists, drops the buffer and raises Changed with
        /// no range. Otherwise Update applies the change incrementally.
        /// </summary>
        private void OnRealChanged(object sender, TimeSeriesChangedEventArgs e)
        {
            if (_buffer == null || e.Reset)
            {
                _buffer = null;
                OnChanged();
            }
            else
            {
                Update(e.From, e.To);
            }
        }

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged.TryRaise(this, e);
        }

        private void OnFieldsChanged(FieldsChangedEventArgs e)
        {
            FieldsChanged.Fire(this, e);
        }

        private void OnChanged(TimeSeriesChangedEventArgs e = null)
        {
            Changed.Fire(this, e ?? new TimeSeriesChangedEventArgs(this));
        }

        public override string ToString()
        {
            return _buffer != null ? $"{_buffer.Count}/{_recordCount}" : _recordCount.ToString();
        }

        /// <summary>
        /// Returns an iterator on the last record at or before dt, or on head when dt precedes all
        /// records. With times 10, 20, 30: dt 25 gives index 1, dt 40 gives index 2, and dt 5 gives
        /// head.
        /// </summary>
        public Iterator<FieldReader> From(DateTime dt)
        {
            var buf = EnsureBuffer();
            if (buf.Count <= 0)
            {
                return EmptyIterator<FieldReader>.Instance;
            }

            var position = FindPosition(_buffer, dt);
            if (position < -1)
            {
                return GetIterator(Math.Min(~position - 1, _buffer.Count - 1));
            }
            if (position > 0)
            {
                return GetIterator(Math.Min(position, _buffer.Count - 1));
            }
            // When dt is at or before the oldest record and the buffer is not full, the wrapped
            // series is also asked for an iterator at dt, which is disposed unread.
            if (_buffer.Count < _buffer.Capacity)
            {
                Real.From(dt).Dispose();
            }

            return GetIterator(position);
        }

        /// <summary>
        /// Builds the buffer on first use and substitutes an empty array while the wrapped series
        /// has no records, so callers never get null.
        /// </summary>
        private IList<RealizedFields> EnsureBuffer()
        {
            if (_buffer == null)
            {
                ResetBuffer();
            }

            return (IList<RealizedFields>)_buffer ?? EmptyArray<RealizedFields>.Instance;
        }

        /// <summary>
        /// New iterators start on head, so the first MoveNext lands on the oldest record.
        /// </summary>
        public Iterator<FieldReader> GetIterator()
        {
            return new RecordsBackIterator(EnsureBuffer());
        }

        private Iterator<FieldReader> GetIterator(int position)
        {
            return new RecordsBackIterator(EnsureBuffer(), position);
        }

        public IEnumerator<FieldReader> GetEnumerator()
        {
            return GetIterator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetIterator();
        }

        /// <summary>
        /// Runs once. It clears the buffer, disposes the time line, detaches from and disposes the
        /// wrapped series, and drops all subscribers of this object.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed == false)
            {
                _isDisposed = true;

                if (_buffer != null)
                {
                    _buffer.Clear();
                    _buffer = null;
                }

                _timeLine.Dispose();

                _real.Initialized -= OnRealInitialized;
                _real.Changed -= OnRealChanged;
                _real.FieldsChanged -= OnRealFieldsChanged;
                _real.PropertyChanged -= OnRealPropertyChanged;
                _real.Dispose();

                Initialized = null;
                Changed = null;
                FieldsChanged = null;
                PropertyChanged = null;
            }
        }

        /// <summary>
        /// Variant chosen by Make when the wrapped series has a field set id; it only adds
        /// forwarding of that id to the given provider.
        /// </summary>
        private sealed class WithFieldSetIdImpl : RecordsBackTimeSeries, WithFieldSetId
        {
            private readonly WithFieldSetId _idProvider;

            public WithFieldSetIdImpl(TimeSeries real, int recordCount, Aggregation aggregation, WithFieldSetId fieldSetIdProvider)
                : base(real, recordCount, aggregation)
            {
                _idProvider = fieldSetIdProvider ?? throw new ArgumentNullException(nameof(fieldSetIdProvider));
            }

            FieldSetId WithFieldSetId.Id
            {
                get { return _idProvider.Id; }
            }
        }
    }
}
