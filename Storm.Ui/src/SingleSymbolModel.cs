/*
 * Holds at most one selected item of type T behind the selection base class, exposing it both as a
 * single value and as a sequence of zero or one elements. Setting Symbol moves the change
 * subscription to the new item, rebuilds that sequence and then raises notifications.
 * Status-related changes raised by the held item are passed on to this model's listeners.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Windows.Controls;
using static QuadeRex.NotifyPropertyChangedHelpers;
using static Ellevo.Data.WithSynchronizationStatusHelpers;

namespace Storm.Ui
{
    public class SingleSymbolModel<T> : SelectedSymbolsModel, INotifyPropertyChanged
        where T : class
    {
        /// <summary>
        /// Starts as the empty sequence, so enumerating before any assignment yields nothing
        /// instead of hitting null.
        /// </summary>
        private IEnumerable<T> _symbols = EmptyEnumerable<T>.Instance;

        private T _symbol;
        
        public event PropertyChangedEventHandler PropertyChanged;

        public override void ClearSymbols()
        {
            Symbol = default(T);
        }

        public override IEnumerator GetEnumerator()
        {
            return Symbols.GetEnumerator();
        }

        public override void OnDrop(ItemsControlDragDropHelper.DropTargetDropEventArgs e)
        { }

        protected override void RemoveSymbols(object parameter)
        {
            ClearSymbols();
        }

        public override IEnumerable<TOut> GetSelectedSymbols<TOut>()
        {
            // OfType drops the held item when it is not a TOut, giving an empty result.
            return _symbol.AsEnumerable().OfType<TOut>();
        }

        /// <summary>
        /// Requires an exact type match, so asking for a base type or interface of T returns false.
        /// </summary>
        public override bool IsOfType<TOut>()
        { return typeof(T) == typeof(TOut); }

        public override IEnumerable<TOut> GetHighlightedSymbols<TOut>()
        {
            return GetSelectedSymbols<TOut>();
        }

        public IEnumerable<T> Symbols => _symbols;

        public T Symbol
        {
            get => _symbol;
            set
            {
                (_symbol as INotifyPropertyChanged)?.Let(c =>
                    c.PropertyChanged -= OnSymbolPropertyChanged);
                _symbol = value;
                (_symbol as INotifyPropertyChanged)?.Let(c =>
                    c.PropertyChanged += OnSymbolPropertyChanged);
   
                // Keeps Symbols in step with Symbol: null gives the empty sequence, anything else
                // a one-element array.
                _symbols = _symbol is null 
                    ? EmptyEnumerable<T>.Instance 
                    : new[] { _symbol };

                // Raised only after all fields are updated, so handlers read consistent values.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Symbols)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Symbol)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasValidSelection)));
            }
        }

        private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only matching status changes are re-raised, with this model as sender and the
            // original event args.
            if (e.MatchesWith(StatusPropertyArgs, true))
            {
                PropertyChanged?.Invoke(this, e);
            }
        }

        public override bool HasValidSelection => _symbol is not null;

        /// <summary>
        /// Reports Valid when nothing is selected or the item carries no synchronization status.
        /// </summary>
        public SynchronizationStatus Status => (_symbol as WithSynchronizationStatus)?.Status ?? SynchronizationStatus.Valid;

        public string ErrorMessage => (_symbol as WithSynchronizationStatus)?.ErrorMessage;
    }
}
