/*
 * Two cursor-style iterators expose a list of bars through FieldReader, and each iterator is its
 * own Current, so reading a field reads the bar at the current position. Position -1 is the head,
 * before the first bar: MoveNext advances up to the last index, MovePrev steps back to the head,
 * and Reset returns there. Copy clones only the position and shares the same lists. Get<T>
 * dispatches to static typed reader delegates, cast through object into the caller's generic
 * signature, while GetSlow returns the same values boxed.
 */
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ellevo.Data.TorriRix
{
    [DebuggerDisplay("ForwardCurveIterator: {ToString()}")]
    public class ForwardCurveIterator : Iterator<FieldReader>, FieldReader
    {
        /// <summary>
        /// The lists are shared, not copied; passing -1 as the position starts the iterator on the
        /// head.
        /// </summary>
        public ForwardCurveIterator(IList<ForwardCurveBar> bars, int position, bool intraday)
        {
            _bars = bars;
            _position = position;
            _intraday = intraday;
        }

        public bool MovePrev()
        {
            // From the head, the position stays at -1 and false is returned; from position 0, it
            // moves to the head and also returns false.
            if (_position >= 0) _position--;
            return _position != -1;
        }

        public bool IsOnHead => _position == -1;

        /// <summary>
        /// The copy shares the bar list, so advancing one iterator leaves the other's position
        /// unchanged.
        /// </summary>
        public Iterator<FieldReader> Copy()
        {
            return new ForwardCurveIterator(_bars, _position, _intraday);
        }

        /// <summary>
        /// A reference to Current kept across MoveNext reads the new position, so Copy is needed to
        /// hold a bar.
        /// </summary>
        public FieldReader Current => this;

        [Conditional("DEBUG")]
        private void VerifyIterator()
        {
            if (IsOnHead) throw new InvalidOperationException("Can't take current element from iterator that is on head");
        }

        public void Dispose()
        {
        }

        object System.Collections.IEnumerator.Current => Current;

        public bool MoveNext()
        {
            // The last valid index is Count - 1; with 3 bars, a call at position 2 returns false
            // and stays there.
            if (_position >= _bars.Count - 1) return false;
            _position++;
            return true;
        }

        public void Reset()
        {
            _position = -1;
        }

        /// <summary>
        /// The first three branches choose a reader by T, and continuation fields are then matched
        /// by field; casting through object works because each delegate's return type matches T in
        /// those branches.
        /// </summary>
        public T Get<T>(Field<T> field)
        {
            if (typeof(T) == typeof(double?))
            {
                var get = (Func<ForwardCurveIterator, Field, T>)(object)_doubleReader;
                return get(this, field);
            }
            if (typeof(T) == typeof(long?))
            {
                var get = (Func<ForwardCurveIterator, Field, T>)(object)_longReader;
                return get(this, field);
            }
            if (typeof(T) == typeof(string))
            {
                var get = (Func<ForwardCurveIterator, Field, T>)(object)_stringReader;
                return get(this, field);
            }
            if (ContinuationTimeSeries.All.Contains(field))
            {
                var get = (Func<ForwardCurveIterator, Field, T>)(object)_boolReader;
                return get(this, field);
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        /// <summary>
        /// Returns the same values as the typed readers, including High and Low falling back to
        /// Close and continuation fields reading as false.
        /// </summary>
        public object GetSlow(Field field)
        {
            var tuple = CurrentBar;
            if (field == SpecialFields.Legacy.Last) return tuple.Last;
            if (field == SpecialFields.Legacy.Close) return tuple.Close;
            if (field == SpecialFields.Legacy.High) return tuple.High ?? tuple.Close;
            if (field == SpecialFields.Legacy.Low) return tuple.Low ?? tuple.Close;
            if (field == SpecialFields.Legacy.Open) return tuple.Open;
            if (field == SpecialFields.Legacy.Volume) return tuple.Volume;
            if (field == SpecialFields.Legacy.OpenInterest) return tuple.OpenInterest;
            if (field == SpecialFields.Legacy.MidPoint)
            {
                // With High 10 and Low 8, this gives 9; if either side is still null after the
                // fallback, the lifted arithmetic returns null.
                var (high, low) = (Get(SpecialFields.Legacy.High), Get(SpecialFields.Legacy.Low));
                var sum = high + low;
                double two = 2;
                return sum / two;
            }
            if (field == Fields.Symbol)
            {
                return tuple.PriceSymbol;
            }
            if (ContinuationTimeSeries.All.Contains(field)) return false;
            throw new ArgumentException("Unknown field: " + field);
        }

        public DateTime Time
        {
            get
            {
                var dt = _bars[_position].DisplayDate.Value;
                // Non-intraday series truncate the display date to midnight, so every daily bar
                // reports only its date.
                return _intraday ? dt : dt.Date;
            }
        }

        private ForwardCurveBar CurrentBar => _bars[_position];

        /// <summary>
        /// A missing High or Low takes Close instead, so MidPoint uses Close when both are absent.
        /// </summary>
        private static double? ReadDoubleImpl(ForwardCurveIterator it, Field field)
        {
            var tuple = it.CurrentBar;
            if (field == SpecialFields.Legacy.Last) return tuple.Last;
            if (field == SpecialFields.Legacy.Close) return tuple.Close;
            if (field == SpecialFields.Legacy.High)
            {
                var high = tuple.High;
                return high ?? tuple.Close;
            }
            if (field == SpecialFields.Legacy.Low)
            {
                var low = tuple.Low;
                return low ?? tuple.Close;
            }
            if (field == SpecialFields.Legacy.Open) return tuple.Open;
            if (field == SpecialFields.Legacy.MidPoint)
            {
                var (high, low) = (it.Get(SpecialFields.Legacy.High), it.Get(SpecialFields.Legacy.Low));
                var sum = high + low;
                double two = 2;
                return sum / two;
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        /// <summary>
        /// Only Volume and OpenInterest are long-valued; any other field throws.
        /// </summary>
        private static long? ReadLongImpl(ForwardCurveIterator it, Field field)
        {
            var tuple = it.CurrentBar;
            if (field == SpecialFields.Legacy.Volume) return tuple.Volume;
            if (field == SpecialFields.Legacy.OpenInterest) return tuple.OpenInterest;
            throw new ArgumentException("Unknown field: " + field);
        }

        private static string ReadStringImpl(ForwardCurveIterator it, Field field)
        {
            var tuple = it.CurrentBar;
            if (field == Fields.Symbol) return tuple.PriceSymbol;
            throw new ArgumentException("Unknown field: " + field);
        }

        /// <summary>
        /// Continuation fields always read false for forward-curve bars.
        /// </summary>
        private static bool ReadBoolImpl(ForwardCurveIterator it, Field field)
        {
            return false;
        }

        public override string ToString()
        {
            // Prints "Head" before the first bar, because Time would otherwise index position -1.
            return IsOnHead ? "Head" : Time.ToString();
        }
        private static Func<ForwardCurveIterator, Field, double?> _doubleReader = ReadDoubleImpl;
        private static Func<ForwardCurveIterator, Field, long?> _longReader = ReadLongImpl;
        private static Func<ForwardCurveIterator, Field, string> _stringReader = ReadStringImpl;
        private static Func<ForwardCurveIterator, Field, bool> _boolReader = ReadBoolImpl;
        private readonly IList<ForwardCurveBar> _bars;
        private int _position;
        private readonly bool _intraday;
    }

    /// <summary>
    /// Walks two lists as one continuous sequence, first the list named _head and then _tail,
    /// without concatenating them; that list name is unrelated to IsOnHead.
    /// </summary>
    internal class VolumeAtPriceIterator : Iterator<FieldReader>, FieldReader
    {
        internal VolumeAtPriceIterator(IList<VolumeAtPrice> head, IList<VolumeAtPrice> tail, int position)
        {
            _head = head;
            _tail = tail;
            _position = position;
        }

        /// <summary>
        /// A bar without a trade date reports DateTime's default value.
        /// </summary>
        public DateTime Time => CurrentBar.TradeDate.GetValueOrDefault();

        public bool IsOnHead => _position == -1;

        public FieldReader Current => this;

        object System.Collections.IEnumerator.Current => Current;

        /// <summary>
        /// Dispatch depends only on the field: Close is read as double? and Volume as long?, so T
        /// must match the type of the field.
        /// </summary>
        public T Get<T>(Field<T> field)
        {
            if ((Field)field == SpecialFields.Legacy.Close)
            {
                var get = (Func<VolumeAtPriceIterator, T>)(object)_closeReader;
                return get(this);
            }
            if ((Field)field == SpecialFields.Legacy.Volume)
            {
                var get = (Func<VolumeAtPriceIterator, T>)(object)_volumeReader;
                return get(this);
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        public object GetSlow(Field field)
        {
            if (field == SpecialFields.Legacy.Close)
            {
                return CurrentBar.Close;
            }
            if (field == SpecialFields.Legacy.Volume)
            {
                return CurrentBar.Volume;
            }
            throw new ArgumentException("Unknown field: " + field);
        }

        public bool MovePrev()
        {
            if (_position >= 0) _position--;
            return _position != -1;
        }

        public bool MoveNext()
        {
            // The last valid index is the combined count minus one; with 2 head items and 3 tail
            // items, the iterator stops at 4.
            if (_position >= _head.Count + _tail.Count - 1) return false;
            _position++;
            return true;
        }

        public Iterator<FieldReader> Copy()
        {
            return new VolumeAtPriceIterator(_head, _tail, _position);
        }

        public void Reset()
        {
            _position = -1;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Maps the combined position onto one list; with 2 head items, position 3 reads tail[1].
        /// </summary>
        private VolumeAtPrice CurrentBar
        {
            get
            {
                int pos = _position;
                return pos < _head.Count ? _head[pos] : _tail[pos - _head.Count];
            }
        }

        [Conditional("DEBUG")]
        private void VerifyIterator()
        {
            if (IsOnHead) throw new InvalidOperationException("Can't take current element from iterator that is on head");
        }

        /// <summary>
        /// Stored once as static delegates so that Get&lt;T&gt; can cast them to its generic
        /// signature without allocating.
        /// </summary>
        private static readonly Func<VolumeAtPriceIterator, double?> _closeReader = ReadClose;
        private static readonly Func<VolumeAtPriceIterator, long?> _volumeReader = ReadVolume;

        private static double? ReadClose(VolumeAtPriceIterator it)
        {
            return it.CurrentBar.Close;
        }

        private static long? ReadVolume(VolumeAtPriceIterator it)
        {
            return it.CurrentBar.Volume;
        }

        private readonly IList<VolumeAtPrice> _head;
        private readonly IList<VolumeAtPrice> _tail;
        private int _position;
    }
}
