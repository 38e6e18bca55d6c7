/*
 * Defines the enum's twelve values, numbered from zero in the order they are declared.
 */
using QuadeRex;
using Ellevo.Data;
using Newtonsoft.Json;
using System.Windows;
using Storm.Ui.Properties;

namespace Storm.Ui {
    public enum GvTableFormula {
        /// <summary>
        /// Unknown is zero, so an unassigned field of this type reads as Unknown.
        /// </summary>
        Unknown,
        QuoteInfo,
        TableInfo,
        ChartInfo,
        ForwardCurveInfo,
        CurveSeriesInfo,
        MatrixInfo,
        OptionChainInfo,
        MoneynessInfo,
        TableMarker,
        CalendarInfo,
        SymbolProperties
    }
}
