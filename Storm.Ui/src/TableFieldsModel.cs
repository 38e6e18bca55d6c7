using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Storm.Ui
{
    /// <summary>
    /// The fields of the table symbols highlighted in a generic table's window, as the fields window shows them: the
    /// fields the (first) symbol offers and the ones picked. Clearing, adding all and sorting the picked fields act on
    /// every highlighted symbol.
    /// </summary>
    public sealed class TableFieldsModel : INotifyPropertyChanged
    {
        private readonly SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol> _symbols;

        public TableFieldsModel(SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol> symbols)
        {
            _symbols = symbols;
            _symbols.PropertyChanged += OnSymbolsPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ISelectedTableSymbol SelectedSymbol => _symbols.SelectedSymbol;

        public ObservableCollection<string> AvailableFields => SelectedSymbol?.AvailableFields;

        public ObservableCollection<string> SelectedFields => SelectedSymbol?.SelectedFields;

        public void Clear()
        {
            Highlighted.Iter(s => s.SelectedFields.Clear());
        }

        public void SelectAll()
        {
            foreach (var symbol in Highlighted)
                symbol.AvailableFields.Where(f => !symbol.SelectedFields.Contains(f)).ToList().Iter(symbol.SelectedFields.Add);
        }

        public void SortAvailableFields(bool ascending)
        {
            if (AvailableFields is { } fields)
                Sort(fields, ascending);
        }

        public void SortSelectedFields(bool ascending)
        {
            Highlighted.Iter(s => Sort(s.SelectedFields, ascending));
        }

        private IEnumerable<SelectedTableSymbol> Highlighted => _symbols.GetHighlightedSymbols<SelectedTableSymbol>();

        private static void Sort(ObservableCollection<string> fields, bool ascending)
        {
            var sorted = ascending ? fields.OrderBy(f => f).ToList() : fields.OrderByDescending(f => f).ToList();
            for (int i = 0; i < sorted.Count; i++)
                fields.Move(fields.IndexOf(sorted[i]), i);
        }

        private void OnSymbolsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.MatchesWith(nameof(SelectedSymbolsModel<SelectedTableSymbol, ISelectedTableSymbol>.SelectedSymbol), true))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSymbol)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableFields)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedFields)));
            }
        }
    }
}
