/*
 * Wraps a field iterator and exposes each record unchanged except for Time, which is shifted
 * according to the lead/lag options. Calendar days and weeks add a fixed number of days to the
 * record time. Quoted days instead read a parallel TimeIterator, which is moved Periods steps away
 * from the data once at construction. MoveNext and MovePrev move both iterators together, so the
 * time iterator keeps that same step distance. The iterator returns itself from Current, so field
 * values are always read from the underlying iterator's current record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Iterates through another iterator with a time offset sepcified in a given unit.
    /// </summary>
    public class LeadLagIterator : Iterator<FieldReader>, FieldReader
    {
        private readonly Iterator<FieldReader> _fieldIterator;
        private readonly Iterator<DateTime> _timeIterator;
        private readonly LeadLagOptions _options;

        public LeadLagIterator(Iterator<FieldReader> iterator, LeadLagOptions options)
        {
            // Works on a copy, so moving this iterator never moves the caller's iterator.
            _fieldIterator = iterator.Copy();
            // The time iterator starts aligned with the copied field data and keeps producing
            // dates from the all-quoted-days stream past either end of that data.
            _timeIterator = new TimeIterator(_fieldIterator, new DailyDateStream(DaysOfWeek.AllQuotedDays));
            _options = options;

            InitializeTimeIterator();
        }

        /// <summary>
        /// Used by Copy. InitializeTimeIterator is not called because the copied time iterator
        /// already carries the offset.
        /// </summary>
        private LeadLagIterator(Iterator<FieldReader> fieldIterator, Iterator<DateTime> timeIterator, LeadLagOptions options)
        {
            _fieldIterator = fieldIterator.Copy();
            _timeIterator = timeIterator.Copy();
            _options = options;
        }

        public bool MovePrev()
        {
            // On the head neither iterator moves, which keeps the two in step.
            if (_fieldIterator.IsOnHead) return false;
            bool result = _fieldIterator.MovePrev();
            _timeIterator.MovePrev();

            return result;
        }

        public bool IsOnHead => _fieldIterator.IsOnHead;

        public Iterator<FieldReader> Copy()
        {
            return new LeadLagIterator(_fieldIterator, _timeIterator, _options);
        }

        public FieldReader Current => this;

        public void Dispose()
        {
            _fieldIterator.Dispose();
        }

        object IEnumerator.Current => Current;

        public bool MoveNext()
        {
            bool result = _fieldIterator.MoveNext();
            // The time iterator advances only when the field iterator did, so reaching the end
            // does not desynchronize them.
            if (result)
            {
                _timeIterator.MoveNext();
            }

            return result;
        }

        public void Reset()
        {
            _fieldIterator.Reset();
            _timeIterator.Reset();

            InitializeTimeIterator();
        }

        private void InitializeTimeIterator()
        {
            if (_options.Type != LeadLagType.QuotedDays)
                return;

            //  this will move time iterator to provide  correct date for the 'current' field reader
            if (_options.Periods > 0)
            {
                for (int idx = 0; idx < _options.Periods; ++idx)
                {
                    _timeIterator.MoveNext();
                }
            }
            else if (_options.Periods < 0)
            {
                int start = -_options.Periods;
                for (int idx = 0; idx < start; ++idx)
                {
                    _timeIterator.MovePrev();
                }
            }
        }

        public T Get<T>(Field<T> field)
        {
            // Field values come straight from the underlying current record; only Time is shifted.
            return this._fieldIterator.Current.Get<T>(field);
        }

        public object GetSlow(Field field)
        {
            return _fieldIterator.Current.GetSlow(field);
        }

        public DateTime Time
        {
            get
            {
                DateTime dt = _fieldIterator.Current.Time;
                // Examples: CalendarDays with Periods 3 turns a Friday into the following Monday
                // whether or not the days between are quoted. Weeks with Periods -1 subtracts 7
                // days.
                switch (_options.Type)
                {
                    case LeadLagType.CalendarDays:
                        return dt.AddDays(_options.Periods);
                    case LeadLagType.QuotedDays:
                        return _timeIterator.Current;
                    case LeadLagType.Weeks:
                        return dt.AddDays(7 * _options.Periods);
                }

                // Reached for any LeadLagType value other than the three handled above.
                throw new InvalidOperationException("Invalid Lead/Lag type");
            }
        }
    }
}
