using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Text box that turns pasted text holding several symbols (one a line, or separated by tabs or commas)
    /// into an <see cref="InsertSymbolsEvent"/> instead of pasting it.
    /// </summary>
    public class SymbolPasteTextBox : TextBox
    {
        public static readonly RoutedEvent InsertSymbolsEvent = EventManager.RegisterRoutedEvent(
            "InsertSymbols", RoutingStrategy.Bubble, typeof(EventHandler<InsertSymbolsRequestedEventArgs>), typeof(SymbolPasteTextBox));

        public SymbolPasteTextBox()
        {
            DataObject.AddPastingHandler(this, OnPasting);
        }

        public event EventHandler<InsertSymbolsRequestedEventArgs> InsertSymbols
        {
            add => AddHandler(InsertSymbolsEvent, value);
            remove => RemoveHandler(InsertSymbolsEvent, value);
        }

        private void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
            var names = (text ?? string.Empty).Split(new[] { '\r', '\n', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (names.Count < 2)
                return;
            e.CancelCommand();
            var entities = names.Select(n => FormulaUtilities.IsInlineFormula(n) ? (SymbolEntity)new FormulaEntity(n) : new SingleSymbolEntity(n));
            RaiseEvent(new InsertSymbolsRequestedEventArgs(new ReadOnlyCollectionEx<SymbolEntity>(entities.ToList())));
        }
    }
}
