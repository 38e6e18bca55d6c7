/*
 * Pairs a history's first worksheet cell with its history options.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    public record HistoryConfig(Range FirstCell, IHistoryOptions HistoryOptions);
}
