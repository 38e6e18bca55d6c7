using System;
using System.Collections.Generic;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;
using PriceSelection = Ellevo.Data.PriceSelection;

namespace Storm
{
    public sealed class OptionChainFormula
    {
        public string Underlying { get; set; }
        public int AtmCount { get; set; }
        public int AtmIndex { get; set; }
        public char CallOrPut { get; set; }
        public string Field { get; set; }
        public double? Volatility { get; set; }
        public double? InterestRate { get; set; }
        public string Model { get; set; }
        public PriceSelection? Underlier { get; set; }
        public PriceSelection? Contract { get; set; }
    }

    public class CombinedDatesFormula
    {
        public DateInput BarDate { get; set; }
        public string Period { get; set; }
        public List<SymbolData> Symbols { get; set; }
        public bool IsStatic { get; set; }
        public int Index { get; set; }
    }

    public sealed class CombinedDatesIntradayFormula : CombinedDatesFormula
    {
        public int Compression { get; set; }
    }

    internal sealed class DescriptionFormula
    {
        public string Field { get; set; }
        public SymbolData SymbolData { get; set; }
        public bool ShowSymbol { get; set; }
    }

    public sealed class EditableQuoteFormula
    {
        public String Symbol { get; set; }
        public String SymbolReference { get; set; }
        public SymbolPrecision Precision { get; set; }
        public double AllowedDifference { get; set; }
        public double? LastEditedValue { get; set; }
        public string ReferenceAddress { get; set; }
    }

    public sealed class MoneynessFormula
    {
        public string Symbol { get; set; }
        public string Percentage { get; set; }
    }

    public class TableHeaderFormula
    {
        /// <summary>
        /// Creates a new table formula.
        /// </summary>
        /// <param name="symbol">Table symbol</param>
        /// <param name="ordinal">Table ordinal</param>
        /// <param name="dateFrom">Date from</param>
        /// <param name="curveVersion">The curve version (to read the high, low, moved, diff, or availableAt metadata including availableAt.time)</param>
        /// <param name="metadataFields">Array of metadata field names, not including any modifiers like currency, units, date, or time.</param>
        /// <param name="metadataFormulas">Metadata fields with individual currency units or dates, allowing for flip and calculated fields.</param>
        public TableHeaderFormula(
            string symbol,
            int? ordinal,
            ICurveDate dateFrom,
            CurveVersionLabel? curveVersion = null,
            ReadOnlyArray<string>? metadataFields = null,
            IReadOnlyList<TableMetadataFormula> metadataFormulas = null)
        {
            Symbol = symbol;
            Ordinal = ordinal;
            DateFrom = dateFrom;
            CurveVersion = curveVersion ?? CurveVersionLabel.Final;
            MetadataFields = metadataFields?.AsNullable ?? EmptyReadOnlyArray<string>.Instance;
            MetadataFormulas = metadataFormulas;
        }

        /// <summary>
        /// Gets the table's symbol.
        /// </summary>
        public string Symbol { get; }

        /// <summary>
        /// Gets or sets the date from.
        /// </summary>
        public ICurveDate DateFrom { get; set; }

        /// <summary>
        /// Gets the table's ordinal.
        /// </summary>
        public int? Ordinal { get; }

        /// <summary>
        /// Gets the curve version (this is used to read high, low, moved, diff, or available.at meta data, including available.at.time).
        /// </summary>
        public CurveVersionLabel CurveVersion { get; }

        /// <summary>
        /// Gets the metadata fields.
        /// </summary>
        public ReadOnlyArray<string> MetadataFields { get; }

        /// <summary>
        /// Gets the metadata individual formulas (only provided when metadata fields include individual currency units or dates, or flip or calculated fields).
        /// </summary>
        public IReadOnlyList<TableMetadataFormula> MetadataFormulas { get; }
    }

    public sealed class TableFormula : TableHeaderFormula
    {
        /// <summary>
        /// Creates a new table formula.
        /// </summary>
        /// <param name="symbol">Table symbol</param>
        /// <param name="ordinal">Table ordinal</param>
        /// <param name="field">Value field</param>
        /// <param name="dateFrom">Date from</param>
        /// <param name="curveVersion">The curve version (to read the high, low, moved, diff, or availableAt metadata including availableAt.time)</param>
        /// <param name="metadataFields">Array of metadata field names, not including any modifiers like currency, units, date, or time.</param>
        /// <param name="metadataFormulas">Metadata fields with individual currency units or dates, allowing for flip and calculated fields.</param>
        public TableFormula(
            string symbol,
            int? ordinal,
            string field,
            ICurveDate dateFrom,
            CurveVersionLabel? curveVersion = null,
            ReadOnlyArray<string>? metadataFields = null,
            IReadOnlyList<TableMetadataFormula> metadataFormulas = null)
            : base(symbol, ordinal, dateFrom, curveVersion, metadataFields, metadataFormulas)
        {
            Field = field;
        }

        /// <summary>
        /// Gets the value field.
        /// </summary>
        public string Field { get; }

        /// <summary>
        /// Gets the value filter for empty tenors (for curves only).
        /// </summary>
        /// <remarks>
        /// If this is prohibited, empty tenors will not be included in the resulting table.
        /// Otherwise, empty tenors will be included if their dates are held in individual tenor metadata.
        /// </remarks>
        public EmptyTenorsFilter? IncludeEmptyTenors { get; init; }

        /// <summary>
        /// Create a table formula from header formula and value field.
        /// </summary>
        /// <param name="headerFormula">Header formula</param>
        /// <param name="field">Value field</param>
        /// <returns>New table formula</returns>
        public static TableFormula FromHeaderFormula(TableHeaderFormula headerFormula, string field)
        {
            var filters = headerFormula.MetadataFormulas
                ?.Select(f => f.IncludeEmptyTenors)
                .Distinct();

            EmptyTenorsFilter? single = null;
            bool isSingle = filters != null && filters.TakeIfSingle(out single, false);

            return new TableFormula(
                headerFormula.Symbol,
                headerFormula.Ordinal,
                field,
                headerFormula.DateFrom,
                headerFormula.CurveVersion,
                headerFormula.MetadataFields,
                headerFormula.MetadataFormulas)
            {
                IncludeEmptyTenors = isSingle ? single : null
            };
        }
    }

    public sealed class TableMetadataFormula
    {
        /// <summary>
        /// Creates a new table metadata formula.
        /// </summary>
        /// <param name="symbol">The symbol of the metadata</param>
        /// <param name="field">Metadata field (not including any modifiers like currency, units, date, or time</param>
        /// <param name="dateExpression">Date expression (for dates only)</param>
        /// <param name="includeEmptyTenors">Value filter for empty tenors (for curves only)</param>
        public TableMetadataFormula(string symbol, string field, ValueExpression dateExpression = null, EmptyTenorsFilter? includeEmptyTenors = null)
        {
            Symbol = symbol;
            Field = field;
            DateExpression = dateExpression;
            IncludeEmptyTenors = includeEmptyTenors;
        }

        /// <summary>
        /// Gets the symbol.
        /// </summary>
        public string Symbol { get; }

        /// <summary>
        /// Gets the field (not including modifiers like currency, units, date or time).
        /// </summary>
        public string Field { get; }

        /// <summary>
        /// Gets the formula to compute a date's value (if this is that kind of field), otherwise null.
        /// </summary>
        public ValueExpression DateExpression { get; }

        /// <summary>
        /// Gets the value filter for empty tenors (for curves only).
        /// </summary>
        /// <remarks>
        /// If this is prohibited, empty tenors will not be included in the resulting table.
        /// Otherwise, empty tenors will be included if their dates are held in individual tenor metadata.
        /// </remarks>
        public EmptyTenorsFilter? IncludeEmptyTenors { get; }
    }

    /// <summary>
    /// Represents a date used in a formula in a ValueExpression.
    /// </summary>
    public sealed class DateLiteralExpression : ValueExpression, IEquatable<ValueExpression>
    {
        /// <summary>
        /// Creates a new date expression.
        /// </summary>
        /// <param name="date">The date</param>
        public DateLiteralExpression(Date date)
        {
            Date = date;
        }

        /// <summary>
        /// Gets the date.
        /// </summary>
        public Date Date { get; }

        /// <summary>Indicates whether the current object is equal to this one.</summary>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(ValueExpression other)
        {
            return ReferenceEquals(this, other) || (other is DateLiteralExpression o && Date.Equals(o.Date));
        }

        /// <summary>Determines whether the specified object is equal to this one.</summary>
        /// <param name="obj">The object to compare with this object..</param>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || (obj is DateLiteralExpression o && Date.Equals(o.Date));
        }

        /// <summary>Serves as a hash function for the current object.</summary>
        public override int GetHashCode()
        {
            return Date.GetHashCode();
        }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            return Date.ToString();
        }

        /// <summary>
        /// Implicitly coerce a Date into a DateLiteralExpression.
        /// </summary>
        /// <param name="date">Date</param>
        /// <returns>DateLiteralExpression</returns>
        public static implicit operator DateLiteralExpression(Date date)
        {
            return new DateLiteralExpression(date);
        }

        /// <summary>
        /// Implicitly coerce a DateTime into a DateLiteralExpression.
        /// </summary>
        /// <param name="dateTime">DateTime</param>
        /// <returns>DateLiteralExpression</returns>
        public static implicit operator DateLiteralExpression(DateTime dateTime)
        {
            return new DateLiteralExpression(new Date(dateTime));
        }
    }

    /// <summary>
    /// Represents a reference to a cell address in a ValueExpression.
    /// </summary>
    public sealed class CellReferenceExpression : ValueExpression, IEquatable<ValueExpression>
    {
        /// <summary>
        /// Creates a new cell reference expression.
        /// </summary>
        /// <param name="cellReference">The cell reference, must match "^(([^\\\/\?\*\[\]]+)!)?\$?[A-Z]+\$?[0-9]+$"</param>
        /// <exception cref="ArgumentException">Thrown if argument cellReference does is not a valid cell reference</exception>
        public CellReferenceExpression(string cellReference)
        {
            if (!IsMatch(cellReference))
            {
                ExceptionHelpers.ThrowArgument(nameof(cellReference), "Invalid cell reference: " + cellReference);
            }

            CellReference = cellReference;
        }

        /// <summary>
        /// Gets the cell reference.
        /// </summary>
        public string CellReference { get; }

        /// <summary>Indicates whether the current object is equal to this one.</summary>
        /// <param name="other">An object to compare with this object.</param>
        public bool Equals(ValueExpression other)
        {
            return this == other || ((other as CellReferenceExpression)?.CellReference == CellReference);
        }

        /// <summary>Determines whether the specified object is equal to this one.</summary>
        /// <param name="obj">The object to compare with this object.</param>
        public override bool Equals(object obj)
        {
            return this == obj || ((obj as CellReferenceExpression)?.CellReference == CellReference);
        }

        /// <summary>Serves as a hash function for the current object.</summary>
        public override int GetHashCode()
        {
            return CellReference?.GetHashCode() ?? 0;
        }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            return CellReference;
        }

        /// <summary>
        /// Implicitly coerce a string into a cell reference.
        /// </summary>
        /// <param name="cellReference">Cell reference string</param>
        /// <returns>CellReferenceExpression</returns>
        /// <exception cref="ArgumentException">Thrown if cellReference is not a valid cell reference string</exception>
        public static implicit operator CellReferenceExpression(string cellReference)
        {
            return new CellReferenceExpression(cellReference);
        }

        // Cell reference regex pattern
        private static readonly System.Text.RegularExpressions.Regex __cellReferenceRegex =
            new System.Text.RegularExpressions.Regex(@"^(([^\\\/\?\*\[\]]+)!)?\$?[A-Z]+\$?[0-9]+$");

        /// <summary>
        /// Determines if a cell reference is valid.
        /// </summary>
        /// <param name="cellReference">String to check for cell reference validity</param>
        /// <returns>True if cell reference matches cell reference regex, else false</returns>
        public static bool IsMatch(string cellReference)
        {
            if (String.IsNullOrEmpty(cellReference))
            {
                return (false);
            }

            return __cellReferenceRegex.IsMatch(cellReference);
        }
    }
}
