using System.Linq;
using System.Windows;
using Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;

namespace Storm.Ui
{
    /// <summary>
    /// The user's answer to <see cref="TableOverlapsViewer"/>.
    /// </summary>
    public enum OverlappingCellsPromptResult
    {
        Cancel,
        Overwrite
    }

    /// <summary>
    /// Lists the non-blank cells a table insertion would overwrite and asks whether to go on.
    /// </summary>
    public partial class TableOverlapsViewer : Window
    {
        public TableOverlapsViewer(Range overlaps)
        {
            InitializeComponent();
            _cells.ItemsSource = overlaps.GetNonBlankCells()
                .Select(cell => new
                {
                    Address = cell.Address[false, false],
                    Content = cell.HasFormula == true ? (string)cell.Formula : (string)cell.Text
                })
                .ToList();
        }

        public OverlappingCellsPromptResult PromptResult { get; private set; } = OverlappingCellsPromptResult.Cancel;

        private void OnOverwriteButtonClick(object sender, RoutedEventArgs e)
        {
            PromptResult = OverlappingCellsPromptResult.Overwrite;
            Close();
        }
    }
}
