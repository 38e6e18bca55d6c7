/*
 * Lays out a single symbol's history. All inputs pass unchanged to the base manager. This class
 * supplies the reference mapper and formats each data column according to the field at the same
 * index, using the symbol's conversion precision.
 */
using System;
using System.Collections.Generic;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public class DataLayoutManager : AbstractDataLayoutManager
    {
        public DataLayoutManager(IHistoryOptions historyOptions, Column datesRange, IList<DateTime> dates, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, OneDimensionalRange fieldsRange, FormulaFilling filling, WithValue refreshTimestamp)
            : base(historyOptions, datesRange, dates, symbol, metadata, timeSeries, fieldsRange, filling, refreshTimestamp) { }

        public DataLayoutManager(IHistoryOptions historyOptions, Column datesRange, IList<DateTime> dates, SymbolData symbol, MarketSymbol metadata, TimeSeries timeSeries, FormulaFilling filling)
            : base(historyOptions, datesRange, dates, symbol, metadata, timeSeries, filling) { }

        protected override ReferenceMapper CreateMapper() => new StormReferenceMapper();

        /// <summary>
        /// dataRangeIndex selects the matching entry in Fields, so data columns must follow the
        /// same order as the fields.
        /// </summary>
        protected override void FormatData(Column dataRange, int dataRangeIndex)
        {
            // The pattern also fails for a null entry, so null fields take the default-format
            // branch as well.
            if (Fields[dataRangeIndex] is Field field)
                dataRange.Format.NumberFormat = CultureSpecificFormatting.GetFieldFormat(field, Symbol.Conversions.Precision);
            else
            {
                // When the field is missing, revert a previously formatted range to the default format.
                dataRange.Format = RangeFormat.GetDefault();
            }
        }
    }
}
