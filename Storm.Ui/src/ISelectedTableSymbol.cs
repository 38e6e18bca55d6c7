using System.Collections.ObjectModel;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A symbol of a generic table, or several highlighted together: the fields (columns) its table offers, the ones
    /// picked and the curve date the table is read on.
    /// </summary>
    public interface ISelectedTableSymbol : WithSynchronizationStatus
    {
        ObservableCollection<string> AvailableFields { get; }

        ObservableCollection<string> SelectedFields { get; }

        ICurveDate CurveDate { get; }
    }
}
