using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// A workbook whose visible sheets were read once (<see cref="ICachedSheet"/>), for the conversion to look up.
    /// </summary>
    public interface ICachedBook
    {
        string Name { get; }
        Workbook WorkBook { get; }
        ICachedSheet[] OriginalSheets { get; set; }
        ICachedSheet GetCachedSheet(string name);
        Task LoadAsync();
    }
}
