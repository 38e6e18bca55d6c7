/*
 * Extends the bar iterator with two optional behaviours: a callback that computes the special
 * midpoint field from a bar, and a function that rewrites each bar's time. When the callback is
 * absent, midpoint requests fall through to the ordinary field lookup. When the filter is absent,
 * times are returned unchanged.
 */
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal sealed class FieldValuesIteratorWithMidPoint : FieldValuesIterator
    {
        private readonly Func<FieldValues, double?>? _midPointCalc;
        private readonly Func<DateTime, DateTime>? _dateTimeFilter;

        public FieldValuesIteratorWithMidPoint(FieldsCollection fields, IList<FieldValues> values, int position, Func<FieldValues, double?>? midPointCalc = null, Func<DateTime, DateTime>? dateTimeFilter = null)
            : base(fields, values, position)
        {
            _midPointCalc = midPointCalc;
            _dateTimeFilter = dateTimeFilter;
        }

        protected override DateTime FilterTime(DateTime dateTime)
        {
            // A null filter leaves the time as it is.
            return _dateTimeFilter?.Invoke(dateTime) ?? dateTime;
        }

        protected override Iterator<FieldReader> CreateCopyOverride(FieldsCollection fields, IList<FieldValues> bars, int position)
        {
            // Passes both delegates on so the copy computes midpoints and filters times the same
            // way.
            return new FieldValuesIteratorWithMidPoint(fields, bars, position, _midPointCalc, _dateTimeFilter);
        }

        protected override bool TryGet<T>(Field<T> field, int position, out T value)
        {
            // Midpoint is handled here only when a callback exists; every other field, and
            // midpoint without a callback, goes to the base lookup.
            if ((_midPointCalc != null) && (SpecialFields.MidPoint.Equals(field)))
            {
                // Computes from the bar at the position passed in, the same bar the base lookup
                // would read.
                value = (T)(object)_midPointCalc(Bars[position])!;
                return true;
            }
            return base.TryGet(field, position, out value);
        }
        protected override bool TryGetSlow(Field field, int position, out object value)
        {
            if ((_midPointCalc != null) && SpecialFields.MidPoint.Equals(field))
            {
                value = _midPointCalc(Bars[position])!;
                return true;
            }
            return base.TryGetSlow(field, position, out value);
        }
    }
}
