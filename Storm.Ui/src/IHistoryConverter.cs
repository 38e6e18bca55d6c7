using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;

namespace Storm.Ui
{
    /// <summary>
    /// Converts the history tables of another add-in's formulas on a sheet into Storm tables.
    /// </summary>
    public interface IHistoryConverter
    {
        /// <summary>
        /// The symbols of the sheet's tables that have no known Storm symbol.
        /// </summary>
        IEnumerable<string> FindUnknownSymbols(Worksheet sheet);

        /// <summary>
        /// Reads the table at <paramref name="cell"/> and returns the writes that insert its Storm table.
        /// </summary>
        Task<IEnumerable<Action>> ConvertTimeTable(Worksheet sheet, Range cell, bool markConvertedCells, ConnectionSet connectionSet);
    }
}
