/*
 * Holds one daily bar of a futures series as a value type, storing each optional field as a plain
 * value with a sentinel for absence. The constructor, the setters and ClearValues all write the
 * same sentinels, and the getters turn them back into null. The trade date keeps only its date
 * part, packed with DateTime.ToBinary. Display and expiration dates keep the integer value of
 * Date.
 */
using QuadeRex;
using QuadeRex.Diagnostics;
using System;

namespace Ellevo.Data.TorriRix
{
    public struct FutureDailyBar : IFutureDailyBar
    {
        /// <summary>
        /// Sentinel for an unset trade date in the packed binary form.
        /// </summary>
        private const long NO_DATE = -1;

        // Must be in sync with "default" constructor.
        private long _tradeDate;
        /// <summary>
        /// Doubles use NaN as unset, so a NaN assigned by a caller reads back as null.
        /// </summary>
        private double _open;
        private double _high;
        private double _low;
        private double _close;
        private double _weight;
        /// <summary>
        /// long.MinValue marks an unset volume or open interest; assigning that exact value reads
        /// back as null.
        /// </summary>
        private long _volume;
        private long _openInterest;

        /// <summary>
        /// Integer value of Date, with -1 meaning not set.
        /// </summary>
        private int _displayDate;
    

        private int _expirationDate; // '-1' means not set.

        public FutureDailyBar(
            DateTime? tradeDate = null,
            double? open = null,
            double? high = null,
            double? low = null,
            double? close = null,
            double? weight = 1,
            long? volume = null,
            long? openInterest = null,
            Date? displayDate = null,
            Date? expirationDate = null
            )
        {
            // The time of day is dropped: a value at 14:30 is stored, and later returned, as
            // midnight of the same day.
            _tradeDate = tradeDate == null ? NO_DATE : tradeDate.Value.Date.ToBinary();
            _open = open ?? double.NaN;
            _high = high ?? double.NaN;
            _low = low ?? double.NaN;
            _close = close ?? double.NaN;
            // Weight defaults to 1 rather than to a sentinel, so it is never null.
            _weight = weight ?? 1;
            _volume = volume ?? long.MinValue;
            _openInterest = openInterest ?? long.MinValue;

            _displayDate = displayDate != null ? displayDate.Value.Value : -1;
            _expirationDate = expirationDate != null ? expirationDate.Value.Value : -1;
        }

        public bool ClearValues
        {
            // Any assignment, true or false, resets every field to its unset state; the assigned
            // value is ignored.
            set
            {
                _tradeDate = NO_DATE;
                _open = double.NaN;
                _high = double.NaN;
                _low = double.NaN;
                _close = double.NaN;
                _weight = 1;
                _volume = long.MinValue;
                _openInterest = long.MinValue;
                _displayDate = -1;
                _expirationDate = -1;
            }
        }

        public DateTime? TradeDate
        {
            get { return _tradeDate == NO_DATE ? (DateTime?)null : DateTime.FromBinary(_tradeDate); }
            set { _tradeDate = value == null ? NO_DATE : value.Value.Date.ToBinary(); }
        }

        public double? Open
        {
            get { return double.IsNaN(_open) ? (double?)null : _open; }
            set { _open = value ?? double.NaN; }
        }

        public double? High
        {
            get { return double.IsNaN(_high) ? (double?)null : _high; }
            set { _high = value ?? double.NaN; }
        }

        public double? Low
        {
            get { return double.IsNaN(_low) ? (double?)null : _low; }
            set { _low = value ?? double.NaN; }
        }

        public double? Close
        {
            get { return double.IsNaN(_close) ? (double?)null : _close; }
            set { _close = value ?? double.NaN; }
        }

        public double Weight
        {
            get { return _weight; }
        }

        /// <summary>
        /// Explicit interface view of the weight and its only setter; assigning null stores 1.
        /// </summary>
        double? IStandardDailyBar.Weight
        {
            get { return _weight; }
            set { _weight = value ?? 1; }
        }

        public long? Volume
        {
            get { return _volume == long.MinValue ? (long?)null : _volume; }
            set { _volume = value ?? long.MinValue; }
        }

        public long? OpenInterest
        {
            get { return _openInterest == long.MinValue ? (long?)null : _openInterest; }
            set { _openInterest = value ?? long.MinValue; }
        }

        public Date? DisplayDate
        {
            // new Date(int) rebuilds the date from the stored integer value.
            get { return _displayDate == -1 ? (Date?)null : new Date(_displayDate); }
            set { _displayDate = value != null ? value.Value.Value : -1; }
        }
          

        public Date? ExpirationDate
        {
            get { return _expirationDate == -1 ? (Date?)null : new Date(_expirationDate); }
            set { _expirationDate = value != null ? value.Value.Value : -1; }
        }

        public override string ToString()
        {
            return DebuggingHelper.ToStructuralString(this, ", ");
        }
    }
}
