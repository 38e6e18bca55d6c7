/*
 * Builds the text of a spreadsheet aggregation over a rectangular span, placing the aggregation's
 * function name before the range between two cell references.
 */
using System;

namespace Storm.Layout
{
    public class ExcelAggregationFormula : WithValue
    {
        private readonly ExcelAggregation _aggregation;
        private readonly CellReference _first;
        private readonly CellReference _second;

        public ExcelAggregationFormula(ExcelAggregation aggregation, CellReference first, CellReference second)
        {
            _aggregation = aggregation;
            _first = first;
            _second = second;
        }

        public string Value
        {
            // The text is rebuilt on every read. For example, a Function of SUM with references A1
            // and B3 gives SUM(A1:B3).
            get { return String.Format("{0}({1}:{2})", _aggregation.Function, _first.Value, _second.Value); }
        }
    }
}
