/*
 * A Cell wraps another value source and reports its text through Value. It also carries flags
 * saying whether it holds a plain value, nothing, or a formula, plus its place inside a parent
 * range. The static factories are the usual way to build one: each picks the wrapper type and sets
 * the matching flag. The date factories fall back to an empty cell when given null.
 */
using System;
using QuadeRex;

namespace Storm.Layout
{
    public class Cell : WithValue
    {
        #region Initialization
        /// <summary>
        /// Stays null for cells made by Empty and by the private constructor, which is why Value
        /// must check it.
        /// </summary>
        private readonly WithValue _value = null;

        private Cell()
        { }

        public Cell(WithValue value)
        {
            _value = value;
        }

        #endregion

        #region WithValue Members

        public string Value
        {
            // A cell with no wrapped value yields an empty string rather than null, so callers can
            // concatenate it directly.
            get { return _value == null ? string.Empty : _value.Value; }
        }
        #endregion

        #region Static Members

        public bool IsValue { get; internal set; }
        public bool IsEmpty { get; private set; }
        public bool IsFormula { get; private set; }

        #endregion

        #region Position

        /// <summary>
        /// TwoDimensionalRange's indexer sets Parent and Position whenever a cell is stored.
        /// CellReference reads both to turn the cell into an address.
        /// </summary>
        public IRange Parent { get; set; }

        public Point Position { get; set; }
        #endregion

        #region Initizalizers

        public static Cell Empty()
        {
            return new Cell { IsValue = true, IsEmpty = true };
        }

        public static Cell From(string value)
        {
            return new Cell(new StringValue(value)) { IsValue = true };
        }

        public static Cell From<T>(PrimitiveValue<T> value)
        {
            return new Cell(value) { IsValue = true };
        }

        public static Cell FromDouble(DoubleValue value)
        {
            return new Cell(value) { IsValue = true };
        }

        public static Cell FromLong(LongValue value)
        {
            return new Cell(value) { IsValue = true };
        }

        public static Cell FromDate(Date? value)
        {
            if (value.HasValue)
            {
                // A date becomes a formula rather than a value, so only IsFormula is set here and
                // IsValue stays false.
                return new Cell(new ExcelDateFormula(value)) { IsFormula = true };
            }

            return Empty();
        }

        public static Cell FromDateTime(DateTime? value)
        {
            if (value.HasValue)
            {
                return new Cell(new DateTimeValue(value)) { IsValue = true };
            }

            return Empty();
        }
        #endregion

        #region Formatting

        public string NumberFormatID { get; set; }
        #endregion
    }
}
