/*
 * Holds one intraday price bar as a value type with optional fields. It keeps the same per-field
 * bit flags and the same alias and reflection maps as the daily bar, but it has no display or
 * expiration date. Each property reads null until it is set. Get and Set keep the backing field
 * and its bit in step, and the static constructor builds Aliases and Info from this type's own
 * properties.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using QuadeRex;
using Ellevo.Data;


namespace Storm
{
    public struct IntradayHistoryBar : IStandardDailyBar, WithFieldValue
    {
        /// <summary>
        /// Values sit in plain backing fields, and a bit in _flags decides whether each one reads
        /// as set; a default instance has every property null.
        /// </summary>
        [AliasAttribute("o")]
        public Double? Open { get { return Get(_open, NullableFlags.Open); } set { Set(ref _open, NullableFlags.Open, value); } }
        [AliasAttribute("pc", "prevclose")]
        public Double? Close { get { return Get(_close, NullableFlags.Close); } set { Set(ref _close, NullableFlags.Close, value); } }
        [AliasAttribute("h")]
        public Double? High { get { return Get(_high, NullableFlags.High); } set { Set(ref _high, NullableFlags.High, value); } }
        [AliasAttribute("l")]
        public Double? Low { get { return Get(_low, NullableFlags.Low); } set { Set(ref _low, NullableFlags.Low, value); } }
        /// <summary>
        /// Stored as a tick count and rebuilt with new DateTime(ticks), so Kind is not kept.
        /// </summary>
        [AliasAttribute("date", "td")]
        public DateTime? TradeDate { get { var t = Get(_tradeDate, NullableFlags.TradeDate); return t.HasValue ? new DateTime(t.Value) : (DateTime?)null; } set { Set(ref _tradeDate, NullableFlags.TradeDate, value != null ? value.Value.Ticks : (long?)null); } }
        [AliasAttribute("oi", "opint")]
        public Int64? OpenInterest { get { return Get(_openInterest, NullableFlags.OpenInterest); } set { Set(ref _openInterest, NullableFlags.OpenInterest, value); } }
        [AliasAttribute("v", "vol", "tradevol", "tradevolume")]
        public Int64? Volume { get { return Get(_volume, NullableFlags.Volume); } set { Set(ref _volume, NullableFlags.Volume, value); } }
        /// <summary>
        /// Null unless both High and Low are set; for example, High 4 and Low 3 give 3.5.
        /// </summary>
        [AliasAttribute("mp", "mid")]
        public Double? MidPoint { get { return ((High + Low) / 2); } }

        #region WithFieldvalue Distaste

        /// <summary>
        /// Returns the value boxed, or null for an unset field. DisplayDate and ExpirationDate have
        /// no case here, so asking for them throws like any other unlisted field.
        /// </summary>
        public object GetFieldValue(HistoryBarField field)
        {
            switch (field)
            {
                case HistoryBarField.Close:
                    return Close;
                case HistoryBarField.High:
                    return High;
                case HistoryBarField.Low:
                    return Low;
                case HistoryBarField.Open:
                    return Open;
                case HistoryBarField.OpenInterest:
                    return OpenInterest;
                case HistoryBarField.TradeDate:
                    return TradeDate;
                case HistoryBarField.Volume:
                    return Volume;
                case HistoryBarField.MidPoint:
                    return MidPoint;
                default:
                    throw new Exception("Unknown field");
            }
        }

        #endregion

        #region NOT SERIALISABLE

        [DontDisplayAttribute]
        public bool ClearValues
        {
            set { }
        }

        [DontDisplayAttribute]
        public Double? Weight { get { return Get(_weight, NullableFlags.Weight); } set { Set(ref _weight, NullableFlags.Weight, value); } }
        #endregion

        public static readonly Dictionary<string, HistoryBarField> Aliases;
        public static readonly Dictionary<HistoryBarField, PropertyInfo> Info;

        /// <summary>
        /// Because the reflection runs over IntradayHistoryBar, enum members with no property here
        /// (DisplayDate, ExpirationDate) are absent from both Aliases and Info.
        /// </summary>
        static IntradayHistoryBar()
        {
            var res = PropertyHelper.GetAccesorsAliasesAndInfo<IntradayHistoryBar>();

            var fields = new Dictionary<string, HistoryBarField>();
            var properties = new HashSet<string>(res.Item3.Keys.Select(n => n.ToLower()));
            foreach (var val in Enum.GetValues(typeof(HistoryBarField)))
            {
                var str = val.ToString().ToLower();
                if (properties.Contains(str)) fields.Add(str, (HistoryBarField)val);
            }

            Aliases = new Dictionary<string, HistoryBarField>();
            foreach (var kv in res.Item2)
            {
                HistoryBarField val;
                // Aliases whose target is not one of this type's fields are dropped; a repeated
                // alias keeps its last mapping.
                if (fields.TryGetValue(kv.Value.ToLowerInvariant(), out val)) Aliases[kv.Key.ToLowerInvariant()] = val;
            }

            Info = new Dictionary<HistoryBarField, PropertyInfo>();
            foreach (var kv in res.Item3)
            {
                HistoryBarField val;
                // Pairs each field with the PropertyInfo of the property of the same name,
                // ignoring case.
                if (fields.TryGetValue(kv.Key.ToLowerInvariant(), out val)) Info.Add(val, kv.Value);
            }
        }

        public override string ToString()
        {
            // Uses fixed right-aligned column widths; unset values print as blanks.
            return string.Format("{0, 12} O:{1, 8} H:{2, 8} L:{3, 8} C:{4, 8} V:{5, 7}", TradeDate, Open, High, Low, Close, Volume);
        }

        #region Nullable helper functions

        long _tradeDate;
        double _open, _high, _low, _close, _weight;
        long _volume, _openInterest;

        /// <summary>
        /// One bit per field; there are no date bits, unlike the daily bar.
        /// </summary>
        [Flags]
        enum NullableFlags
        {
            TradeDate = 1, Open = 2, High = 4, Low = 8, Close = 16, Volume = 32, //Standard
            OpenInterest = 64, Weight = 128
        }

        NullableFlags _flags;

        Nullable<T> Get<T>(T t, NullableFlags flag) where T : struct
        {
            // Returns the backing value only while the field's bit is set.
            return (_flags & flag) != 0 ? t : (Nullable<T>)null;
        }

        /// <summary>
        /// Setting null clears the bit but leaves the old value in dest, which Get then ignores.
        /// </summary>
        void Set<T>(ref T dest, NullableFlags flag, Nullable<T> val) where T : struct
        {
            if (val.HasValue)
            {
                dest = val.Value;
                _flags |= flag;
            }
            else _flags &= ~flag;
        }
        #endregion
    }
}
