/*
 * Holds the Gv* formula names as string constants, and an extension method that turns each
 * GvTableFormula value into the short table label shown to users. Labels do not always follow the
 * enum name: TableInfo becomes "History", OptionChainInfo "Option" and TableMarker "Table".
 */
using System;

namespace Storm.Ui
{
    public static class GvFormulaNames
    {
        public const string QuoteInfo = "GvQuoteInfo";
        public const string TableInfo = "GvTableInfo";
        public const string ChartInfo = "GvChartInfo";
        public const string ForwardCurveInfo = "GvForwardCurveInfo";
        public const string MatrixInfo = "GvMatrixInfo";
        public const string OptionChainInfo = "GvOptionChainInfo";
        public const string MoneynessInfo = "GvMoneynessInfo";
        public const string TableMarker = "GvTableMarker";
        public const string CalendarInfo = "GvCalendarInfo";
        public const string SymbolProperties = "GvSymbolProperties";
        public const string CurveSeriesInfo = "GvCurveSeriesInfo";
        public const string TableIndex = "GvTableIndex";

        /// <summary>
        /// Any enum value without a case here, including values added to GvTableFormula later,
        /// reaches the default branch and throws instead of returning a label.
        /// </summary>
        public static string GetTableName(this GvTableFormula tableFormula)
        {
            switch (tableFormula)
            {
                case GvTableFormula.QuoteInfo:
                    return "Quote";
                case GvTableFormula.TableInfo:
                    return "History";
                case GvTableFormula.ChartInfo:
                    return "Chart";
                case GvTableFormula.ForwardCurveInfo:
                    return "Curve";
                case GvTableFormula.CurveSeriesInfo:
                    return "Curve Series";
                case GvTableFormula.MatrixInfo:
                    return "Matrix";
                case GvTableFormula.OptionChainInfo:
                    return "Option";
                case GvTableFormula.MoneynessInfo:
                    return "Moneyness";
                case GvTableFormula.TableMarker:
                    return "Table";
                case GvTableFormula.CalendarInfo:
                    return "Calendar";
                case GvTableFormula.SymbolProperties:
                    return "Symbol Properties";
                default:
                    throw new Exception("Unknown table for " + tableFormula.ToString());
            }
        }
    }
}
