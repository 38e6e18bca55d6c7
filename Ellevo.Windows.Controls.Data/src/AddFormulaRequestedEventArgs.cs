/*
 * Carries the arguments of the formula browser's AddFormulaRequested routed event: the requested
 * user-defined formula leaf and a preview flag, with Symbol read straight from that leaf.
 */
using System;
using System.Windows;
using Ellevo.Data;
using Ellevo.Presentation.Telemetry;

namespace Ellevo.Windows.Controls.Data
{
    public class AddFormulaRequestedEventArgs : RoutedEventArgs
    {
        private readonly UserDefinedFormulaSymbolTreeLeaf _leaf;
        private readonly bool _preview;

        public AddFormulaRequestedEventArgs(UserDefinedFormulaSymbolTreeLeaf leaf, bool preview = false) : base(FormulaBrowser.AddFormulaRequestedEvent)
        {
            // Rejecting a null leaf here means Symbol and Leaf can always read the leaf later.
            if (leaf == null) { throw new ArgumentNullException(nameof(leaf)); }
            _preview = preview;
            _leaf = leaf;
        }
        
        public bool Preview { get { return _preview; } }

        public string Symbol => _leaf.Symbol;

        [Telemetric(activateTracing: false)]
        public UserDefinedFormulaSymbolTreeLeaf Leaf => _leaf;
    }
}
