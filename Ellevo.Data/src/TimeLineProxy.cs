using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Time line that stands for another one (<see cref="Real"/>), which can be replaced; it forwards the real one's events.
    /// </summary>
    public class TimeLineProxy : TimeLine
    {
        private TimeLine _real;

        public TimeLine Real
        {
            get => _real;
            set
            {
                if (value == _real)
                    return;
                if (_real != null)
                {
                    _real.Changed -= OnRealChanged;
                    _real.LastTimeChanged -= OnRealLastTimeChanged;
                    _real.EffectiveAggregationChanged -= OnRealEffectiveAggregationChanged;
                }
                _real = value;
                if (_real != null)
                {
                    _real.Changed += OnRealChanged;
                    _real.LastTimeChanged += OnRealLastTimeChanged;
                    _real.EffectiveAggregationChanged += OnRealEffectiveAggregationChanged;
                }
                Changed?.Invoke(this, DateTime.MinValue, DateTime.MaxValue);
                LastTimeChanged?.Invoke(this);
                EffectiveAggregationChanged?.Invoke(this);
            }
        }

        public DateTime LastTime => _real?.LastTime ?? DateTime.MinValue;
        public Aggregation EffectiveAggregation => _real?.EffectiveAggregation;

        public event Action<TimeLine, DateTime, DateTime> Changed;
        public event Action<TimeLine> LastTimeChanged;
        public event Action<TimeLine> EffectiveAggregationChanged;

        public Iterator<DateTime> From(DateTime dt) => _real?.From(dt) ?? EmptyIterator<DateTime>.Instance;
        public Iterator<DateTime> GetIterator() => _real?.GetIterator() ?? EmptyIterator<DateTime>.Instance;
        public IEnumerator<DateTime> GetEnumerator() => GetIterator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(TimeLine other) => other == this || (other != null && _real != null && _real.Equals(other));

        private void OnRealChanged(TimeLine sender, DateTime from, DateTime to) => Changed?.Invoke(this, from, to);
        private void OnRealLastTimeChanged(TimeLine sender) => LastTimeChanged?.Invoke(this);
        private void OnRealEffectiveAggregationChanged(TimeLine sender) => EffectiveAggregationChanged?.Invoke(this);
    }
}
