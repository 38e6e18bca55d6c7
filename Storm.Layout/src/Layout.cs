using System;
using QuadeRex;
using System.Collections.Generic;
using Ellevo.Data;
using QuadeRex;


namespace Storm.Layout {
    /// <summary>
    /// Relative reference type.
    /// </summary>
    public enum ReferenceType
    {
        /// <summary>
        /// Always absolute. Keeps it's position even after copying.
        /// </summary>
        Absolute,

        /// <summary>
        /// Row-absolute, column-relative.
        /// </summary>
        Row,

        /// <summary>
        /// FormulaColumn-absolute, row-relative.
        /// </summary>
        Column,

        /// <summary>
        /// Always relative to formula position. Change it's position after copying.
        /// </summary>
        Floating,

        /// <summary>
        /// Relative formula position. Change it's position after copying.
        /// </summary>
        Relative,

        AbsoluteRow = Row,
        RelativeColumnAbsoluteRow = Row,
        Mixed = Row,
        RelativeRelative = Floating
    }

    /// <summary>
    /// Range direction.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Range is horizontally oriented.
        /// </summary>
        Row,
        /// <summary>
        /// Range is vertically oriented.
        /// </summary>
        Column
    }

    public enum SaveType
    {
        Shallow,
        Deep,
        Skip,
        /// <summary>Shallow for a value, a string or an array; deep for an object.</summary>
        Property,

        Normal = Shallow,
        Simple = Shallow,
        SP = Shallow,
        Datagrid = Shallow,
        PreferredMerge = Shallow,
        Complex = Deep,
        Settings = Deep,
        Preferences = Deep,
        PreferredReplace = Deep,
        Ignore = Shallow
    }

    public interface ISelectedSymbol
    {
        MarketSymbol Leaf { get; }
        /// <summary>
        /// The symbol's resolution while it is searched for on the server; null when there is none.
        /// </summary>
        SymbolResolutionResult Search { get; }
        Currency SelectedCurrency { get; set; }
        ExchangeRateSource SelectedCurrencySource { get; set; }
        Unit SelectedUnit { get; set; }
        double? SelectedUnitConversionFactor { get; set; }
        LeadLagOptions LeadLag { get; }
        RolloverOptions Rollover { get; }
        BasicIsoOption EndIsoOption { get; }
        SymbolData AsSymbolData(in QueryContext queryContext);
        double? SelectedOptionVolatility { get; set; }
        SymbolPrecision SelectedPrecision { get; set; }
    }

    /// <summary>
    /// Represents an object that can return its value.
    /// </summary>
    public interface WithValue
    {
        /// <summary>
        /// Retrieves a value.
        /// </summary>
        string Value { get; }
    }

    public interface WithIndex : WithValue
    {
        WithIndex WithIndex(int index);
    }

    public interface IRange
    {
        int Width { get; }

        int Height { get; }

        /// <summary>
        /// Range formatting.
        /// </summary>
        RangeFormat Format { get; set; }

        List<FormatCondition> Conditions { get; set; }

        Cell this[int x, int y] { get; set; }

        Point Position { get; set; }

        bool IsTransposed { get; }

        IRange Transpose(Point origin);

        void Rotate();

        bool IsMerged { get; }
    }

    /// <summary>
    /// Represents a one-dimensional range.
    /// </summary>
    public interface OneDimensionalRange : IRange
    {
        /// <summary>
        /// Shortcut method to add new cell to the range. It will put new cell behind the last one.
        /// </summary>
        void Add(Cell cell);

        /// <summary>
        /// Number of cells in this range.
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Gets <see cref="Cell"/> in the specific position.
        /// </summary>
        Cell this[int x] { get; }
    }

    public interface LayoutManager
    {
        IEnumerable<IRange> RangesFor(Point cell);
    }

}
