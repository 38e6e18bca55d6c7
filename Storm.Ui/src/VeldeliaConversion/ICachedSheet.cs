using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// A worksheet whose values and formulas were read once, for the conversion to look up.
    /// </summary>
    public interface ICachedSheet
    {
        ICachedBook CachedBook { get; }
        string SheetName { get; }
        Excel.Worksheet Worksheet { get; }
        Excel.Range WorkRange { get; }
        int NumberRows { get; set; }
        int NumberColumns { get; set; }
        Dictionary<(int, int), string> Formulas { get; }
        object GetValue(int row, int column);
    }
}
