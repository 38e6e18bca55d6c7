using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Time line made of the dates of a <see cref="DateStream"/>, up to <see cref="LastTime"/>.
    /// </summary>
    public class StreamTimeLine : TimeLine, IDisposable
    {
        private readonly DateStream _stream;
        private Aggregation _aggregation;
        private DateTime _lastTime;

        public StreamTimeLine(DateStream stream, Aggregation aggregation)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _aggregation = aggregation;
            _lastTime = stream.Normalize(DateTime.Today);
        }

        protected DateStream Stream => _stream;

        public DateTime LastTime
        {
            get => _lastTime;
            set
            {
                if (value == _lastTime)
                    return;
                _lastTime = value;
                LastTimeChanged?.Invoke(this);
            }
        }

        public Aggregation EffectiveAggregation
        {
            get => _aggregation;
            set
            {
                if (value == _aggregation)
                    return;
                _aggregation = value;
                EffectiveAggregationChanged?.Invoke(this);
                Changed?.Invoke(this, DateTime.MinValue, DateTime.MaxValue);
            }
        }

        public event Action<TimeLine, DateTime, DateTime> Changed;
        public event Action<TimeLine> LastTimeChanged;
        public event Action<TimeLine> EffectiveAggregationChanged;

        public Iterator<DateTime> From(DateTime dt) => new StreamIterator(_stream, _stream.Normalize(dt));
        public Iterator<DateTime> GetIterator() => From(_lastTime);
        public IEnumerator<DateTime> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(TimeLine other) => other == this;

        public void Dispose()
        {
            Changed = null;
            LastTimeChanged = null;
            EffectiveAggregationChanged = null;
        }

        private sealed class StreamIterator : Iterator<DateTime>
        {
            private readonly DateStream _stream;
            private readonly DateTime _start;
            private DateTime _time;

            public StreamIterator(DateStream stream, DateTime time)
            {
                _stream = stream;
                _start = time;
                _time = time;
            }

            public bool IsOnHead => false;
            public DateTime Current => _time;
            object IEnumerator.Current => Current;
            public Iterator<DateTime> Copy() => new StreamIterator(_stream, _time);

            public bool MoveNext()
            {
                _time = _stream.Next(_time);
                return true;
            }

            public bool MovePrev()
            {
                _time = _stream.Previous(_time);
                return true;
            }

            public void Reset() => _time = _start;
            public void Dispose() { }
        }
    }
}
