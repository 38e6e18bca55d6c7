#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Ellevo.Data;
using Ellevo.Windows.Controls;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The symbols of type <typeparamref name="T"/> picked in an insert window. The highlighted ones stand as one
    /// <see cref="SelectedSymbol"/>: the symbol itself when one is highlighted, merged by the given function when
    /// several are. The model's status is that of all its symbols.
    /// </summary>
    public class SelectedSymbolsModel<T, C> : SelectedSymbolsModel, INotifyPropertyChanged, INotifyCollectionChanged
        where T : C
    {
        private readonly ObservableCollection<T> _symbols = new();
        private readonly Func<IEnumerable<T>, C>? _mergeSymbols;
        private readonly CombinedSynchronizationStatus _status = new();
        private List<T> _highlighted = new();
        private C? _selectedSymbol;

        public SelectedSymbolsModel()
            : this(null)
        {
        }

        public SelectedSymbolsModel(Func<IEnumerable<T>, C>? mergeSymbols)
        {
            _mergeSymbols = mergeSymbols;
            Symbols = new ReadOnlyObservableCollection<T>(_symbols);
            _symbols.CollectionChanged += (sender, e) => CollectionChanged?.Invoke(this, e);
            _status.PropertyChanged += (sender, e) => PropertyChanged?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        /// <summary>
        /// Raised when a property of one of the symbols changes; the sender is the symbol.
        /// </summary>
        public event PropertyChangedEventHandler? SymbolPropertyChanged;

        public ReadOnlyObservableCollection<T> Symbols { get; }

        public bool HasSymbols => _symbols.Count > 0;

        public override bool HasValidSelection => HasSymbols;

        public SynchronizationStatus Status => _status.Status;

        public string ErrorMessage => _status.ErrorMessage;

        /// <summary>
        /// The highlighted symbol, or the merge of the highlighted ones; default when none is highlighted.
        /// </summary>
        public C? SelectedSymbol => _selectedSymbol;

        public override ISelectedSymbol? HighlightedSymbol => _selectedSymbol as ISelectedSymbol;

        public void Add(T symbol)
        {
            if (symbol is INotifyPropertyChanged notifier)
                notifier.PropertyChanged += OnSymbolPropertyChanged;
            if (symbol is WithSynchronizationStatus withStatus)
                _status.Add(withStatus);
            _symbols.Add(symbol);
            RaiseSymbolsChanged();
        }

        public void AddAll(IEnumerable<T> symbols)
        {
            foreach (var symbol in symbols)
                Add(symbol);
        }

        public override void ClearSymbols()
        {
            foreach (var symbol in _symbols.ToList())
                Detach(symbol);
            _symbols.Clear();
            SetHighlighted(new List<T>());
            RaiseSymbolsChanged();
        }

        protected override void RemoveSymbols(object? parameter)
        {
            var removed = parameter is T symbol && _symbols.Contains(symbol) ? new List<T> { symbol } : _highlighted.ToList();
            foreach (var s in removed)
            {
                Detach(s);
                _symbols.Remove(s);
            }
            SetHighlighted(_highlighted.Where(s => !removed.Contains(s)).ToList());
            RaiseSymbolsChanged();
        }

        public override IEnumerator GetEnumerator() => _symbols.GetEnumerator();

        /// <summary>
        /// Symbols dragged within the list move, the highlighted ones, to where they are dropped.
        /// </summary>
        public override void OnDrop(ItemsControlDragDropHelper.DropTargetDropEventArgs e)
        {
            if (!e.SelfDrop || _highlighted.Count == 0)
                return;
            int index = e.InsertIndex - _highlighted.Count(s => _symbols.IndexOf(s) < e.InsertIndex);
            foreach (var s in _highlighted.OrderBy(_symbols.IndexOf).ToList())
            {
                int from = _symbols.IndexOf(s);
                int to = Math.Max(0, Math.Min(index++, _symbols.Count - 1));
                if (from != to)
                    _symbols.Move(from, to);
            }
            e.Handled = true;
        }

        public override IEnumerable<TOut> GetSelectedSymbols<TOut>() => _symbols.OfType<TOut>();

        public override bool IsOfType<TOut>() => typeof(T) == typeof(TOut);

        public override IEnumerable<TOut> GetHighlightedSymbols<TOut>() => _highlighted.OfType<TOut>();

        public override void SetHighlightedSymbols(IEnumerable symbols)
        {
            SetHighlighted(symbols.OfType<T>().Where(_symbols.Contains).ToList());
        }

        protected virtual void OnSymbolChanged()
        {
            RaisePropertyChangedEvent(nameof(SelectedSymbol));
        }

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetHighlighted(List<T> highlighted)
        {
            _highlighted = highlighted;
            var selected = highlighted.Count switch
            {
                0 => default,
                1 => highlighted[0],
                _ => _mergeSymbols is null ? default : _mergeSymbols(highlighted)
            };
            if (!Equals(selected, _selectedSymbol))
            {
                _selectedSymbol = selected;
                OnSymbolChanged();
            }
        }

        private void Detach(T symbol)
        {
            if (symbol is INotifyPropertyChanged notifier)
                notifier.PropertyChanged -= OnSymbolPropertyChanged;
            if (symbol is WithSynchronizationStatus withStatus)
                _status.Remove(withStatus);
        }

        private void RaiseSymbolsChanged()
        {
            RaisePropertyChangedEvent(nameof(Symbols));
            RaisePropertyChangedEvent(nameof(HasSymbols));
            RaisePropertyChangedEvent(nameof(HasValidSelection));
        }

        private void OnSymbolPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SymbolPropertyChanged?.Invoke(sender, e);
        }
    }
}
