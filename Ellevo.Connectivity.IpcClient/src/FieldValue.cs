using System;
using System.Globalization;
using System.Linq;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    public enum SpecialFieldValue
    {
        /// <summary>No value; in an update, a field that did not change.</summary>
        Empty = 0,
        /// <summary>In an update, a field whose value was cleared.</summary>
        Reset = 1,

        Nil = Empty
    }

    /// <summary>
    /// One value of a server row: a scalar, a vector of scalars (history rows carry vectors), or one
    /// of the special values. Readers named <c>To*Direct</c> give the raw type with its null marker
    /// (<see cref="FieldValueConstants"/>); the others give a nullable. The readers with an index
    /// walk the elements of a vector (<c>hasMore</c> is set while more follow); a scalar reads the
    /// same at any index.
    /// </summary>
    public readonly struct FieldValue : IEquatable<FieldValue>
    {
        private readonly long _bits;
        private readonly object _ref;

        public FieldType Type { get; }

        private FieldValue(FieldType type, long bits, object reference)
        {
            Type = type;
            _bits = bits;
            _ref = reference;
        }

        public FieldValue(SpecialFieldValue value) : this(value == SpecialFieldValue.Reset ? FieldType.Reset : FieldType.Empty, 0, null) { }
        public FieldValue(double value) : this(FieldType.Double, BitConverter.DoubleToInt64Bits(value), null) { }
        public FieldValue(short value) : this(FieldType.Int16, value, null) { }
        public FieldValue(int value) : this(FieldType.Integer, value, null) { }
        public FieldValue(long value) : this(FieldType.Int64, value, null) { }
        public FieldValue(uint value) : this(FieldType.UInt32, value, null) { }
        public FieldValue(bool value) : this(FieldType.Bool, value ? 1 : 0, null) { }
        public FieldValue(string value) : this(value == null ? FieldType.Empty : FieldType.String, 0, value) { }
        public FieldValue(CompressedString value) : this(value.Value == null ? FieldType.Empty : FieldType.CompressedString, 0, value.Value) { }
        public FieldValue(DateTime value) : this(FieldType.DateTime, value.ToBinary(), null) { }
        public FieldValue(Date value) : this(FieldType.Date, value.Value, null) { }
        public FieldValue(TimeOfDay value) : this(FieldType.Time, value.Ticks, null) { }
        public FieldValue(AnnualDate value) : this(FieldType.MonthDay, value.Month * 32 + value.Day, null) { }
        public FieldValue(byte[] value) : this(value == null ? FieldType.Empty : FieldType.Blob, 0, value) { }
        public FieldValue(long value, PriceBaseCode code) : this(FieldType.PbcValue, value, code) { }

        private FieldValue(FieldType arrayType, Array values, PriceBaseCode code = default)
            : this(values == null ? FieldType.Empty : arrayType, (long)code, values) { }

        public static implicit operator FieldValue(SpecialFieldValue value) => new FieldValue(value);
        public static implicit operator FieldValue(string value) => new FieldValue(value);
        public static implicit operator FieldValue(double value) => new FieldValue(value);
        public static implicit operator FieldValue(int value) => new FieldValue(value);
        public static implicit operator FieldValue(long value) => new FieldValue(value);
        public static implicit operator FieldValue(DateTime value) => new FieldValue(value);

        public bool IsEmpty => Type == FieldType.Empty;

        public bool IsReset => Type == FieldType.Reset;

        public bool IsArray => _ref is Array && Type != FieldType.Blob;

        /// <summary>Number of elements: that of a vector, 1 for a scalar, 0 for the special values.</summary>
        public int Length => IsArray ? ((Array)_ref).Length : IsEmpty || IsReset ? 0 : 1;

        // vectors
        public static FieldValue FromArray(double[] values) => new FieldValue(FieldType.DoubleArray, values);
        public static FieldValue FromArray(short[] values) => new FieldValue(FieldType.Int16Array, values);
        public static FieldValue FromArray(int[] values) => new FieldValue(FieldType.IntArray, values);
        public static FieldValue FromArray(long[] values) => new FieldValue(FieldType.Int64Array, values);
        public static FieldValue FromArray(uint[] values) => new FieldValue(FieldType.UInt32Array, values);
        public static FieldValue FromArray(long[] values, PriceBaseCode code) => new FieldValue(FieldType.PbcValueArray, values, code);
        public static FieldValue FromArray(string[] values) => new FieldValue(FieldType.StringArray, values);
        public static FieldValue FromArray(Date[] values) => new FieldValue(FieldType.DateArray, values);
        public static FieldValue FromArray(TimeOfDay[] values) => new FieldValue(FieldType.TimeArray, values);
        public static FieldValue FromArray(DateTime[] values) => new FieldValue(FieldType.DateTimeArray, values);
        public static FieldValue FromArray(AnnualDate[] values) => new FieldValue(FieldType.MonthDayArray, values);
        public static FieldValue FromArray(bool?[] values) => new FieldValue(FieldType.BoolArray, values);

        // one element of a vector, with its null marker, back to a value
        public static FieldValue FromDoubleArrayValue(in double value) => double.IsNaN(value) ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromIntArrayValue(int value) => value == FieldValueConstants.IntNullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromInt64ArrayValue(long value) => value == FieldValueConstants.Int64NullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromInt16ArrayValue(short value) => value == FieldValueConstants.Int16NullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromUInt32ArrayValue(uint value) => value == FieldValueConstants.UInt32NullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromPbcArrayValue(long value, PriceBaseCode code) => value == FieldValueConstants.PbcValueNullMarker ? FieldValueConstants.Empty : new FieldValue(value, code);
        public static FieldValue FromStringArrayValue(string value) => new FieldValue(value);
        public static FieldValue FromDateArrayValue(Date value) => value == FieldValueConstants.DateNullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromDateTimeArrayValue(DateTime value) => value == FieldValueConstants.DateTimeNullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromTimeOfDayArrayValue(TimeOfDay value) => value == FieldValueConstants.TimeOfDayNullMarker ? FieldValueConstants.Empty : new FieldValue(value);
        public static FieldValue FromAnnualDateArrayValue(AnnualDate value) => value == FieldValueConstants.AnnualDateNullMarker ? FieldValueConstants.Empty : new FieldValue(value);

        /// <summary>
        /// The element at <paramref name="index"/> as a scalar; a scalar is its own element.
        /// </summary>
        public FieldValue ElementAt(int index, ref bool hasMore)
        {
            if (!IsArray)
                return this;

            var array = (Array)_ref;
            hasMore = index + 1 < array.Length;

            if (index < 0 || index >= array.Length)
                return FieldValueConstants.Empty;

            switch (Type)
            {
                case FieldType.DoubleArray: return FromDoubleArrayValue(((double[])_ref)[index]);
                case FieldType.Int16Array: return FromInt16ArrayValue(((short[])_ref)[index]);
                case FieldType.IntArray: return FromIntArrayValue(((int[])_ref)[index]);
                case FieldType.Int64Array: return FromInt64ArrayValue(((long[])_ref)[index]);
                case FieldType.UInt32Array: return FromUInt32ArrayValue(((uint[])_ref)[index]);
                case FieldType.PbcValueArray: return FromPbcArrayValue(((long[])_ref)[index], (PriceBaseCode)_bits);
                case FieldType.StringArray: return FromStringArrayValue(((string[])_ref)[index]);
                case FieldType.DateArray: return FromDateArrayValue(((Date[])_ref)[index]);
                case FieldType.TimeArray: return FromTimeOfDayArrayValue(((TimeOfDay[])_ref)[index]);
                case FieldType.DateTimeArray: return FromDateTimeArrayValue(((DateTime[])_ref)[index]);
                case FieldType.MonthDayArray: return FromAnnualDateArrayValue(((AnnualDate[])_ref)[index]);
                case FieldType.BoolArray: return ((bool?[])_ref)[index] is bool b ? new FieldValue(b) : FieldValueConstants.Empty;
                default: return FieldValueConstants.Empty;
            }
        }

        private FieldValue First
        {
            get
            {
                var hasMore = false;
                return ElementAt(0, ref hasMore);
            }
        }

        private static double Scale(long value, PriceBaseCode code)
        {
            var c = (int)code;
            if (c <= (int)PriceBaseCode.TenBillionths)
                return value / Math.Pow(10, c);
            if (c <= (int)PriceBaseCode.BaseBillionths)
                return value / Math.Pow(10, c - (int)PriceBaseCode.BaseTenths + 1);
            switch (code)
            {
                case PriceBaseCode.BaseTenthsOfQuarters: return value / 40.0;
                case PriceBaseCode.BaseHalves: return value / 2.0;
                case PriceBaseCode.BaseQuarters: return value / 4.0;
                case PriceBaseCode.BaseEigths: return value / 8.0;
                case PriceBaseCode.BaseSixteenths: return value / 16.0;
                case PriceBaseCode.BaseThirtyseconds: return value / 32.0;
                case PriceBaseCode.BaseSixtyfourths: return value / 64.0;
                case PriceBaseCode.BaseHundredTwentyeighths: return value / 128.0;
                case PriceBaseCode.BaseTwohundredFiftysixths: return value / 256.0;
                case PriceBaseCode.BaseFivehundredTwelveths: return value / 512.0;
                case PriceBaseCode.BaseHalvesOfThirtyseconds: return value / 64.0;
                case PriceBaseCode.BaseQuartersOfThirtyseconds: return value / 128.0;
                case PriceBaseCode.BaseHalvesOfSixtyfourths: return value / 128.0;
                case PriceBaseCode.BaseThreehundredTwentieths: return value / 320.0;
                case PriceBaseCode.Fraction256_10000: return value / 10000.0;
                default: return value;
            }
        }

        private bool IsInteger => Type == FieldType.Integer || Type == FieldType.Int16 || Type == FieldType.Int64 || Type == FieldType.UInt32 || Type == FieldType.Bool;

        // scalar readers with null markers
        private double DoubleOf() => Type == FieldType.Double ? BitConverter.Int64BitsToDouble(_bits)
            : IsInteger ? _bits
            : Type == FieldType.PbcValue ? Scale(_bits, (PriceBaseCode)_ref)
            : FieldValueConstants.DoubleNullMarker;

        private long? Int64Of() => IsInteger ? _bits
            : Type == FieldType.PbcValue ? (long)Math.Round(Scale(_bits, (PriceBaseCode)_ref))
            : Type == FieldType.Double && !double.IsNaN(BitConverter.Int64BitsToDouble(_bits)) ? (long)BitConverter.Int64BitsToDouble(_bits)
            : (long?)null;

        private string StringOf()
        {
            switch (Type)
            {
                case FieldType.String:
                case FieldType.CompressedString: return (string)_ref;
                case FieldType.Empty:
                case FieldType.Reset:
                case FieldType.Blob: return null;
                default: return IsArray ? null : ObjectOf()?.ToString();
            }
        }

        private DateTime DateTimeOf() => Type == FieldType.DateTime ? DateTime.FromBinary(_bits)
            : Type == FieldType.Date ? new Date((int)_bits).AsDateTime
            : FieldValueConstants.DateTimeNullMarker;

        private Date DateOf() => Type == FieldType.Date ? new Date((int)_bits)
            : Type == FieldType.DateTime ? new Date(DateTime.FromBinary(_bits))
            : FieldValueConstants.DateNullMarker;

        private TimeOfDay TimeOfDayOf() => Type == FieldType.Time ? new TimeOfDay(_bits)
            : Type == FieldType.DateTime ? TimeOfDay.From(DateTime.FromBinary(_bits))
            : FieldValueConstants.TimeOfDayNullMarker;

        private AnnualDate AnnualDateOf() => Type == FieldType.MonthDay ? new AnnualDate((int)(_bits / 32), (int)(_bits % 32))
            : FieldValueConstants.AnnualDateNullMarker;

        private bool? BoolOf() => Type == FieldType.Bool || IsInteger ? _bits != 0 : (bool?)null;

        // raw readers, at an element
        public double ToDoubleDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).DoubleOf();
        public int ToIntDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (int)v : FieldValueConstants.IntNullMarker;
        public long ToInt64Direct(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() ?? FieldValueConstants.Int64NullMarker;
        public short ToInt16Direct(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (short)v : FieldValueConstants.Int16NullMarker;
        public uint ToUInt32Direct(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (uint)v : FieldValueConstants.UInt32NullMarker;
        public long ToPbcValueDirect(int index, ref bool hasMore)
        {
            var value = ElementAt(index, ref hasMore);
            return value.Type == FieldType.PbcValue ? value._bits : value.Int64Of() ?? FieldValueConstants.PbcValueNullMarker;
        }
        public string ToStringDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).StringOf();
        public bool? ToBoolDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).BoolOf();
        public Date ToDateDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).DateOf();
        public DateTime ToDateTimeDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).DateTimeOf();
        public TimeOfDay ToTimeOfDayDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).TimeOfDayOf();
        public AnnualDate ToAnnualDateDirect(int index, ref bool hasMore) => ElementAt(index, ref hasMore).AnnualDateOf();

        // raw readers, first element
        public double ToDoubleDirect() => First.DoubleOf();
        public int ToIntDirect() { var h = false; return ToIntDirect(0, ref h); }
        public long ToInt64Direct() { var h = false; return ToInt64Direct(0, ref h); }
        public short ToInt16Direct() { var h = false; return ToInt16Direct(0, ref h); }
        public uint ToUInt32Direct() { var h = false; return ToUInt32Direct(0, ref h); }
        public long ToPbcValueDirect() { var h = false; return ToPbcValueDirect(0, ref h); }
        public string ToStringDirect() => First.StringOf();
        public bool? ToBoolDirect() => First.BoolOf();
        public Date ToDateDirect() => First.DateOf();
        public DateTime ToDateTimeDirect() => First.DateTimeOf();
        public TimeOfDay ToTimeOfDayDirect() => First.TimeOfDayOf();
        public AnnualDate ToAnnualDateDirect() => First.AnnualDateOf();

        // nullable readers
        public double? ToDouble(int index, ref bool hasMore) => ToDoubleDirect(index, ref hasMore) is var v && double.IsNaN(v) ? (double?)null : v;
        public int? ToInt(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (int)v : (int?)null;
        public long? ToInt64(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of();
        public short? ToInt16(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (short)v : (short?)null;
        public uint? ToUInt32(int index, ref bool hasMore) => ElementAt(index, ref hasMore).Int64Of() is long v ? (uint)v : (uint?)null;
        public bool? ToBoolean(int index, ref bool hasMore) => ToBoolDirect(index, ref hasMore);
        public string ToStringValue(int index, ref bool hasMore) => ToStringDirect(index, ref hasMore);
        public Date? ToDate(int index, ref bool hasMore) => ToDateDirect(index, ref hasMore) is var v && v == FieldValueConstants.DateNullMarker ? (Date?)null : v;
        public DateTime? ToDateTime(int index, ref bool hasMore) => ToDateTimeDirect(index, ref hasMore) is var v && v == FieldValueConstants.DateTimeNullMarker ? (DateTime?)null : v;
        public TimeOfDay? ToTimeOfDay(int index, ref bool hasMore) => ToTimeOfDayDirect(index, ref hasMore) is var v && v == FieldValueConstants.TimeOfDayNullMarker ? (TimeOfDay?)null : v;
        public AnnualDate? ToAnnualDate(int index, ref bool hasMore) => ToAnnualDateDirect(index, ref hasMore) is var v && v == FieldValueConstants.AnnualDateNullMarker ? (AnnualDate?)null : v;

        public double? ToDouble() { var h = false; return ToDouble(0, ref h); }
        public int? ToInt() { var h = false; return ToInt(0, ref h); }
        public int? ToInt32() => ToInt();
        public long? ToInt64() { var h = false; return ToInt64(0, ref h); }
        public short? ToInt16() { var h = false; return ToInt16(0, ref h); }
        public uint? ToUInt32() { var h = false; return ToUInt32(0, ref h); }
        public bool? ToBoolean() => ToBoolDirect();
        public string ToStringValue() => ToStringDirect();
        public Date? ToDate() { var h = false; return ToDate(0, ref h); }
        public DateTime? ToDateTime() { var h = false; return ToDateTime(0, ref h); }
        public TimeOfDay? ToTimeOfDay() { var h = false; return ToTimeOfDay(0, ref h); }
        public AnnualDate? ToAnnualDate() { var h = false; return ToAnnualDate(0, ref h); }
        public byte[] ToBlob() => Type == FieldType.Blob ? (byte[])_ref : null;
        public FieldValue ToFieldValue() => this;

        /// <summary>
        /// The price base code of a price (or of a vector of prices); an integer value is read as a code.
        /// </summary>
        public PriceBaseCode? ToPriceCode()
        {
            if (Type == FieldType.PbcValue)
                return (PriceBaseCode)_ref;
            if (Type == FieldType.PbcValueArray)
                return (PriceBaseCode)_bits;
            return First.Int64Of() is long v ? (PriceBaseCode)v : (PriceBaseCode?)null;
        }

        public string[] ToStringArray() => Type == FieldType.StringArray ? (string[])_ref : IsEmpty || IsReset ? null : new[] { StringOf() };

        public DateTime[] ToDateTimeArray() => Type == FieldType.DateTimeArray ? (DateTime[])_ref : IsEmpty || IsReset ? null : new[] { DateTimeOf() };

        public Date?[] ToNullableDateArray()
        {
            if (IsEmpty || IsReset)
                return null;
            var result = new Date?[Length];
            var hasMore = false;
            for (var i = 0; i < result.Length; i++)
                result[i] = ToDate(i, ref hasMore);
            return result;
        }

        /// <summary>The value as an object of its own type (a vector as its array).</summary>
        public object ToObject() => IsArray ? _ref : ObjectOf();

        private object ObjectOf()
        {
            switch (Type)
            {
                case FieldType.Double: return BitConverter.Int64BitsToDouble(_bits);
                case FieldType.Int16: return (short)_bits;
                case FieldType.Integer: return (int)_bits;
                case FieldType.Int64: return _bits;
                case FieldType.UInt32: return (uint)_bits;
                case FieldType.PbcValue: return DoubleOf();
                case FieldType.Bool: return _bits != 0;
                case FieldType.String:
                case FieldType.CompressedString:
                case FieldType.Blob: return _ref;
                case FieldType.Date: return DateOf();
                case FieldType.Time: return TimeOfDayOf();
                case FieldType.DateTime: return DateTimeOf();
                case FieldType.MonthDay: return AnnualDateOf();
                default: return null;
            }
        }

        public bool Equals(FieldValue other)
        {
            if (Type != other.Type || _bits != other._bits)
                return false;
            if (_ref is Array a && other._ref is Array b)
                return a.Length == b.Length && a.Cast<object>().SequenceEqual(b.Cast<object>());
            return Equals(_ref, other._ref);
        }

        public override bool Equals(object obj) => obj is FieldValue other && Equals(other);

        public override int GetHashCode() => ((int)Type * 397) ^ _bits.GetHashCode() ^ (_ref is Array ? 0 : _ref?.GetHashCode() ?? 0);

        public static bool operator ==(FieldValue left, FieldValue right) => left.Equals(right);

        public static bool operator !=(FieldValue left, FieldValue right) => !left.Equals(right);

        public override string ToString()
        {
            if (IsArray)
                return "[" + string.Join(", ", ((Array)_ref).Cast<object>().Select(o => Convert.ToString(o, CultureInfo.InvariantCulture))) + "]";
            return IsEmpty ? "<empty>" : IsReset ? "<reset>" : Convert.ToString(ObjectOf(), CultureInfo.InvariantCulture);
        }
    }
}
