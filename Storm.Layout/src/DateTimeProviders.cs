/*
 * Supplies dates for layout items, either from a spreadsheet cell reference or from a fixed value,
 * each with value equality.
 */
using System;
using QuadeRex;

namespace Storm.Layout
{
    /// <summary>
    /// Equality and hash use only CellReference, so two references to the same cell are equal even
    /// when their Value differs.
    /// </summary>
    public class ExcelCellReference : IDateTimeProvider, IEquatable<ExcelCellReference>
    {
        public ExcelCellReference(string cellReference, DateTime? value = null) {
            CellReference = cellReference;
            Value = value;
        }

        public string CellReference { get; }
        public DateTime? Value { get; }

        /// <inheritdoc />
        public override bool Equals(object obj) {
            return obj is ExcelCellReference cellReference && Equals(cellReference);
        }

        /// <inheritdoc />
        public override int GetHashCode() {
            return CellReference.GetHashCodeSafe();
        }

        /// <inheritdoc />
        public bool Equals(ExcelCellReference other) {
            return CellReference == other.CellReference;
        }
    }

    public class StaticDateTime : IDateTimeProvider, IEquatable<StaticDateTime>
    {
        public StaticDateTime(DateTime value) {
            Value = value;
        }


        public DateTime? Value { get; }

        /// <inheritdoc />
        public override bool Equals(object obj) {
            return obj is StaticDateTime staticDateTime && Equals(staticDateTime);
        }

        /// <inheritdoc />
        public override int GetHashCode() {
            // Hash and equality both depend only on Value, which keeps them consistent when used
            // as dictionary keys.
            return Value.GetHashCode();
        }

        /// <inheritdoc />
        public bool Equals(StaticDateTime other) {
            return Value == other.Value;
        }
    }
}
