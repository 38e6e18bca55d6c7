/*
 * Simple time series over futures bars that advertises the two future date fields and hands out
 * iterators able to read them.
 */
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
    public class SimpleFutureTimeSeries<BarType> : SimpleTimeSeries<BarType>
        where BarType : IFutureDailyBar
    {
        #region Construction

        public SimpleFutureTimeSeries(BarType bar)
            : base(bar)
        {
        }

        public SimpleFutureTimeSeries(IEnumerable<BarType> bars)
            : base(bars)
        {
        }

        #endregion

        #region Overrides of TimeSeries

        /// <summary>
        /// Computed once per bar type: the fields for no aggregation, followed by DisplayDate and
        /// ExpirationDate.
        /// </summary>
        private static readonly List<Field> _availableFields =
            SupportedFields.For(AggregationType.None).Append(FutureFields.DisplayDate).Append(FutureFields.ExpirationDate).ToList();

        public override IEnumerable<Field> AvailableFields
        {
            get { return _availableFields; }
        }

        protected override Iterator<FieldReader> GetIterator(int position)
        {
            // _bars is cast to IList<BarType>, so storage of another kind throws
            // InvalidCastException here.
            return new FutureDailyBarIterator<BarType>((IList<BarType>)_bars, position);
        }

        #endregion
    }
}
