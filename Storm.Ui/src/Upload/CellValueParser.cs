using Microsoft.Office.Interop.Excel;

namespace Storm.Ui.Upload
{
    /// <summary>
    /// Reads an edited cell as the text the upload sends (see <see cref="CellValueParsers"/>).
    /// </summary>
    public delegate string CellValueParser(Range cell);
}
