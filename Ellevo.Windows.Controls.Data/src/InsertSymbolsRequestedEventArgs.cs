/*
 * Carries symbols for the SymbolPasteTextBox.InsertSymbolsEvent routed event; an empty collection
 * is not stored, so handlers then see Symbols as null.
 */
using System.Windows;

using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data {
    public class InsertSymbolsRequestedEventArgs : RoutedEventArgs {
        public ReadOnlyCollectionEx<SymbolEntity> Symbols { get; set; }

        public InsertSymbolsRequestedEventArgs(ReadOnlyCollectionEx<SymbolEntity> entities) : base(SymbolPasteTextBox.InsertSymbolsEvent) {
            if (entities.Count > 0) {
                Symbols = entities;
            }
        }
    }
}
