/*
 * Extends the daily bar iterator so futures bars also expose display and expiration dates. Typed
 * reads of Nullable<Date> go through a cached static delegate. Untyped reads check the two future
 * fields first. Every other field is left to the base iterator.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.TorriRix;

namespace Ellevo.Data.TorriRix
{
    public class FutureDailyBarIterator<BarType> : DailyBarIterator<BarType>
        where BarType : IFutureDailyBar
    {
        /// <summary>
        /// Cached once per bar type; Get casts it through object, which succeeds only when T is
        /// exactly Nullable&lt;Date&gt;.
        /// </summary>
        private static Func<FutureDailyBarIterator<BarType>, Field, Nullable<Date>> _dateReader = ReadDate;

        public FutureDailyBarIterator(IList<BarType> bars, int position)
            : base(bars, position)
        {
        }

        public FutureDailyBarIterator(IList<BarType> head, IList<BarType> tail, int position)
            : base(head, tail, position)
        {
        }

        public override T Get<T>(Field<T> field)
        {
            // Any Nullable<Date> field is routed here, so a date field other than the two future
            // fields ends in ReadDate's ArgumentException rather than in the base lookup.
            if (typeof(T) == typeof(Nullable<Date>))
            {
                var typedReader = (Func<FutureDailyBarIterator<BarType>, Field, T>)(object)_dateReader;
                return typedReader(this, field);
            }
            else
            {
                return base.Get(field);
            }
        }

        #region NON GENERIC API

        public override object GetSlow(Field field)
        {
            var bar = CurrentBar;
            {
                if (field == FutureFields.DisplayDate)
                {
                    return bar.DisplayDate;
                }
                if (field == FutureFields.ExpirationDate)
                {
                    return bar.ExpirationDate;
                }
            }
            return base.GetSlow(field);
        }

        #endregion

        private static Date? ReadDate(FutureDailyBarIterator<BarType> it, Field field)
        {
            var bar = it.CurrentBar;
            if (field == FutureFields.ExpirationDate)
            {
                return bar.ExpirationDate;
            }
            else if (field == FutureFields.DisplayDate)
            {
                return bar.DisplayDate;
            }

            throw new ArgumentException("Unknown field " + field.Name);
        }

        #region Copy

        /// <summary>
        /// The copy shares the same bar lists and starts at the current position.
        /// </summary>
        public override Iterator<FieldReader> Copy()
        {
            return new FutureDailyBarIterator<BarType>(_head, _tail, _position);
        }

        #endregion
    }
}
