/*
 * Routed event arguments for SymbolBrowser.AddSymbolRequestedEvent that always carry a leaf. The
 * leaf is either supplied directly or built from a bare symbol string.
 */
using Ellevo.Data;
using Ellevo.Presentation.Telemetry;
using System;

namespace Ellevo.Windows.Controls.Data
{
    public class AddSymbolRequestedEventArgs : System.Windows.RoutedEventArgs
    {
        private readonly SymbolTreeLeaf _leaf;

        public AddSymbolRequestedEventArgs(string symbol)
            : base(SymbolBrowser.AddSymbolRequestedEvent)
        {
            // A null argument is rejected so that Symbol never dereferences a null leaf.
            if (symbol is null)
                throw new ArgumentNullException("symbol");
            // The string is wrapped in a new leaf, so Symbol and Leaf behave alike for both
            // constructors.
            _leaf = new Ellevo.Data.TorriRix.Leaf(true, null, null) { Symbol = symbol };
        }

        public AddSymbolRequestedEventArgs(SymbolTreeLeaf leaf)
            : base(SymbolBrowser.AddSymbolRequestedEvent)
        {
            if (leaf is null)
                throw new ArgumentNullException("leaf");
            _leaf = leaf;
        }

        public string Symbol => _leaf.Symbol;

        [Telemetric(false)]
        public SymbolTreeLeaf Leaf => _leaf;
    }
}
