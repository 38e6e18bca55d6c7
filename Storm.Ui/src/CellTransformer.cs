/*
 * Converts one Excel cell into a value of type T.
 */
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public delegate T CellTransformer<out T>(Range cell);
}
