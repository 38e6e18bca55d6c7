/*
 * Carries the arguments of the formula browser's FormulaChanged routed event, holding the formula
 * leaf as it was before the change and as it is after.
 */
using System.Windows;
using Ellevo.Data;
using Ellevo.Presentation.Telemetry;

namespace Ellevo.Windows.Controls.Data
{
    public class FormulaChangedEventArgs : RoutedEventArgs
    {
        private readonly UserDefinedFormulaSymbolTreeLeaf _oldFormula;
        private readonly UserDefinedFormulaSymbolTreeLeaf _newFormula;

        public FormulaChangedEventArgs(UserDefinedFormulaSymbolTreeLeaf oldFormula, UserDefinedFormulaSymbolTreeLeaf newFormula) : base(FormulaBrowser.FormulaChangedEvent)
        {
            _oldFormula = oldFormula;
            _newFormula = newFormula;
        }
        
        [Telemetric(activateTracing: false)]
        public UserDefinedFormulaSymbolTreeLeaf OldFormula => _oldFormula;
        [Telemetric(activateTracing: false)]
        public UserDefinedFormulaSymbolTreeLeaf NewFormula => _newFormula;
        
        /// <summary>
        /// Symbol is read from the old formula, not the new one, so it names the entry as it was
        /// before the change.
        /// </summary>
        public string Symbol => _oldFormula.Symbol;
    }
}
