/*
 * Pairs a spreadsheet function name with a display label, and exposes four shared instances for
 * average, standard deviation, minimum and maximum.
 */
using System;


namespace Storm.Layout
{
    public static class ExcelAggregationMaker
    {
        private static readonly ExcelAggregation _average = new ExcelAggregation("AVERAGE", "Average");
        private static readonly ExcelAggregation _standardDeviation = new ExcelAggregation("STDEV", "Std Dev");
        private static readonly ExcelAggregation _minimum = new ExcelAggregation("MIN", "Min");
        private static readonly ExcelAggregation _maximum = new ExcelAggregation("MAX", "Max");

        public static ExcelAggregation Average { get { return _average; } }

        public static ExcelAggregation StandardDeviation { get { return _standardDeviation; } }

        public static ExcelAggregation Minimum { get { return _minimum; } }

        public static ExcelAggregation Maximum { get { return _maximum; } }
    }

    /// <summary>
    /// Function holds the name written into formulas, such as STDEV, and DisplayName holds the
    /// matching caption, such as Std Dev. Both setters are internal, so only this assembly can
    /// change them.
    /// </summary>
    public class ExcelAggregation
    {
        public ExcelAggregation(String function, String displayName)
        {
            Function = function;
            DisplayName = displayName;
        }

        public String Function { get; internal set; }

        public String DisplayName { get; internal set; }
    }
}
