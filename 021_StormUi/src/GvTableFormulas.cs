using GvCore;
using GvCore.Msg;
using GvTableFormulaEditor;
using GvUiTableView;
using QuadeRex;
using QuadeRex.Analytics;
using QuadeRex.Extensions;
using QuadeRex.Helpers;
using Ellevo.Data;
using Ellevo.Data.Queries;
using Mv.Membership.Data;
using Mv.Membership.Data.Types;
using Newtonsoft.Json;
using Storm.Ui.Model;
using System.Windows;
using Mv.Membership.Data.Queries;
using Storm.Ui.Helpers;
using Storm.Ui.Properties;
using Storm.Ui.Windows;

namespace Storm.Ui {
    /// <summary>
    /// Each member names one kind of formula a cell can hold; Unknown comes first, so it is the
    /// value 0 and the default for an unset field.
    /// </summary>
    public enum GvTableFormulas {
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
