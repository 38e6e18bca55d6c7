using System.Collections;
using System.Collections.Generic;
using Ellevo.Windows.Controls;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The symbols picked in an insert window, as the symbol selector shows them: the list, the ones highlighted in it
    /// and the commands on them.
    /// </summary>
    public abstract class SelectedSymbolsModel : IEnumerable
    {
        public abstract bool HasValidSelection { get; }

        /// <summary>
        /// The symbol that stands for the highlighted ones (merged when there are several); null when there is none.
        /// </summary>
        public virtual ISelectedSymbol HighlightedSymbol => null;

        public abstract void ClearSymbols();

        public abstract IEnumerator GetEnumerator();

        public abstract void OnDrop(ItemsControlDragDropHelper.DropTargetDropEventArgs e);

        /// <summary>
        /// Removes the given symbol, or the highlighted ones when <paramref name="parameter"/> is none of the symbols.
        /// </summary>
        public void Remove(object parameter) => RemoveSymbols(parameter);

        protected abstract void RemoveSymbols(object parameter);

        public abstract IEnumerable<TOut> GetSelectedSymbols<TOut>();

        public abstract bool IsOfType<TOut>();

        public abstract IEnumerable<TOut> GetHighlightedSymbols<TOut>();

        /// <summary>
        /// Called by the symbol selector when the highlighted symbols of its list change.
        /// </summary>
        public virtual void SetHighlightedSymbols(IEnumerable symbols)
        {
        }
    }
}
