using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Finds the first cells of the history tables and charts of a workbook's sheets by their marker formulas.
    /// </summary>
    internal sealed class RTDTableFinder
    {
        public IEnumerable<Range> FindHistory(Workbook workbook)
        {
            return Find(workbook, GvFormulaNames.TableInfo, GvTableFormula.TableInfo);
        }

        public IEnumerable<Range> FindCharts(Workbook workbook)
        {
            return Find(workbook, GvFormulaNames.ChartInfo, GvTableFormula.ChartInfo);
        }

        private static IEnumerable<Range> Find(Workbook workbook, string formulaName, GvTableFormula formula)
        {
            if (workbook == null)
                return Enumerable.Empty<Range>();

            return workbook.WorksheetsEx()
                .SelectMany(sheet => sheet.FindAllCells(formulaName + "(",
                    cell => TableFinder.TryGetFormula(cell, out var found, out _) && found == formula))
                .ToList();
        }
    }
}
