using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Time line made of the times of several time lines together, each time once (the curves of a combined curve).
    /// </summary>
    internal sealed class MergedTimeLine : TimeLine
    {
        private readonly TimeLine[] _timeLines;

        private MergedTimeLine(TimeLine[] timeLines)
        {
            _timeLines = timeLines;
            foreach (var timeLine in _timeLines)
            {
                timeLine.Changed += (sender, from, to) => Changed?.Invoke(this, from, to);
                timeLine.LastTimeChanged += sender => LastTimeChanged?.Invoke(this);
                timeLine.EffectiveAggregationChanged += sender => EffectiveAggregationChanged?.Invoke(this);
            }
        }

        public static TimeLine Merge(IEnumerable<TimeLine> timeLines) => new MergedTimeLine(timeLines.ToArray());

        public DateTime LastTime => _timeLines.Max(timeLine => timeLine.LastTime);

        public Aggregation EffectiveAggregation => _timeLines[0].EffectiveAggregation;

        public event Action<TimeLine, DateTime, DateTime> Changed;
        public event Action<TimeLine> LastTimeChanged;
        public event Action<TimeLine> EffectiveAggregationChanged;

        public Iterator<DateTime> From(DateTime dt) => new MergedIterator(_timeLines.Select(timeLine => timeLine.From(dt)).ToArray(), dt);
        public Iterator<DateTime> GetIterator() => From(LastTime);
        public IEnumerator<DateTime> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(TimeLine other) => other == this;

        /// <summary>
        /// Walks the times of all the iterators in order: each step goes to the nearest time of any of them.
        /// </summary>
        private sealed class MergedIterator : Iterator<DateTime>
        {
            private readonly Iterator<DateTime>[] _iterators;
            private DateTime _time;
            private bool _hasTime;
            private bool _isOnHead;

            public MergedIterator(Iterator<DateTime>[] iterators, DateTime dt)
            {
                _iterators = iterators;
                var times = iterators.Where(iterator => !iterator.IsOnHead).Select(iterator => iterator.Current).ToList();
                _hasTime = times.Count > 0;
                _isOnHead = !_hasTime;
                if (_hasTime)
                    _time = times.Any(time => time <= dt) ? times.Where(time => time <= dt).Max() : times.Min();
            }

            private MergedIterator(MergedIterator other)
            {
                _iterators = other._iterators.Select(iterator => iterator.Copy()).ToArray();
                _time = other._time;
                _hasTime = other._hasTime;
                _isOnHead = other._isOnHead;
            }

            public bool IsOnHead => _isOnHead;
            public DateTime Current => _time;
            object IEnumerator.Current => Current;
            public Iterator<DateTime> Copy() => new MergedIterator(this);

            public bool MoveNext()
            {
                if (_isOnHead && _hasTime)
                {
                    _isOnHead = false;
                    return true;
                }

                return Step(true);
            }

            public bool MovePrev()
            {
                if (_isOnHead)
                    return false;

                if (Step(false))
                    return true;

                _isOnHead = true;
                return false;
            }

            private bool Step(bool forward)
            {
                var moved = new Iterator<DateTime>[_iterators.Length];
                DateTime? next = null;
                for (int i = 0; i < _iterators.Length; i++)
                {
                    var iterator = _iterators[i].Copy();
                    bool valid = !iterator.IsOnHead;
                    if (forward)
                    {
                        while ((!valid || iterator.Current <= _time) && (valid = iterator.MoveNext()))
                        {
                        }
                    }
                    else
                    {
                        while (valid && iterator.Current >= _time && (valid = iterator.MovePrev() && !iterator.IsOnHead))
                        {
                        }
                    }

                    moved[i] = iterator;
                    if (valid && (next == null || (forward ? iterator.Current < next : iterator.Current > next)))
                        next = iterator.Current;
                }

                if (next == null)
                {
                    foreach (var iterator in moved)
                        iterator.Dispose();
                    return false;
                }

                for (int i = 0; i < _iterators.Length; i++)
                {
                    _iterators[i].Dispose();
                    _iterators[i] = moved[i];
                }

                _time = next.Value;
                _hasTime = true;
                _isOnHead = false;
                return true;
            }

            public void Reset() => throw new NotSupportedException();

            public void Dispose()
            {
                foreach (var iterator in _iterators)
                    iterator.Dispose();
            }
        }
    }
}
