using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Several table symbols highlighted together: the fields offered and picked are the first one's, the curve date
    /// the one they share, the status that of all of them.
    /// </summary>
    public class MergedSelectedTableSymbol : MergedSelectedSymbols, ISelectedTableSymbol
    {
        private readonly SelectedTableSymbol _first;
        private readonly CombinedSynchronizationStatus _status;

        public MergedSelectedTableSymbol(MarketConnection connection, IEnumerable<SelectedTableSymbol> symbols)
            : base(connection, symbols)
        {
            _first = SymbolCount > 0 ? (SelectedTableSymbol)SelectedSymbols[0] : null;
            _status = new CombinedSynchronizationStatus(symbols);
            _status.PropertyChanged += (sender, e) => OnPropertyChanged(e.PropertyName);
        }

        public ObservableCollection<string> AvailableFields => _first?.AvailableFields ?? new ObservableCollection<string>();

        public ObservableCollection<string> SelectedFields => _first?.SelectedFields ?? new ObservableCollection<string>();

        public ICurveDate CurveDate => Common(s => ((SelectedTableSymbol)s).CurveDate);

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;
    }
}
