using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Walks a list of daily bars (a head part, then a tail part) and reads the current bar's fields.
    /// Position -1 is the head, before the first bar.
    /// </summary>
    public class DailyBarIterator<BarType> : Iterator<FieldReader>, FieldReader
        where BarType : IStandardDailyBar
    {
        protected readonly IList<BarType> _head;
        protected readonly IList<BarType> _tail;
        protected int _position;

        public DailyBarIterator(IList<BarType> bars, int position)
            : this(bars, Array.Empty<BarType>(), position)
        {
        }

        public DailyBarIterator(IList<BarType> head, IList<BarType> tail, int position)
        {
            _head = head;
            _tail = tail;
            _position = position;
        }

        protected BarType CurrentBar
        {
            get
            {
                var i = _position;
                return i < _head.Count ? _head[i] : _tail[i - _head.Count];
            }
        }

        public bool IsOnHead => _position == -1;

        public bool MovePrev()
        {
            if (_position >= 0)
                --_position;
            return _position != -1;
        }

        public bool MoveNext()
        {
            if (_position < _head.Count + _tail.Count - 1)
            {
                ++_position;
                return true;
            }
            return false;
        }

        public void Reset() => _position = -1;

        public virtual Iterator<FieldReader> Copy() => new DailyBarIterator<BarType>(_head, _tail, _position);

        public FieldReader Current => this;

        object System.Collections.IEnumerator.Current => Current;

        public void Dispose()
        {
        }

        public DateTime Time => CurrentBar.TradeDate.Value;

        public virtual T Get<T>(Field<T> field) => (T)GetSlow(field);

        public virtual object GetSlow(Field field)
        {
            var bar = CurrentBar;
            if (field == Fields.Open)
                return bar.Open;
            if (field == Fields.High)
                return bar.High;
            if (field == Fields.Low)
                return bar.Low;
            if (field == Fields.Close)
                return bar.Close;
            if (field == Fields.MidPoint)
                return (bar.High + bar.Low) / 2;
            if (field == Fields.Volume)
                return bar.Volume;
            if (field == Fields.OpenInterest)
                return bar.OpenInterest;
            if (field == Fields.Weight)
                return bar.Weight;
            throw new ArgumentException("Unknown field: " + field);
        }

        public override string ToString() => IsOnHead ? "Head" : Time.ToString();
    }
}
