using System;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// What a table's saved state says of all its symbols at once, for the symbols read back from its cells
    /// (<see cref="SymbolCollector"/>): the precision of a symbol whose cells don't give one (the formulas of tables of
    /// every version before <see cref="Utilities.IsOldVersion"/> was false carry none).
    /// </summary>
    internal sealed class LegacyPreferences
    {
        [Saveable(SaveType.Shallow, SymbolPrecision.Hundredths)]
        public SymbolPrecision Precision { get; set; }

        public static LegacyPreferences FromOptions(string options, Version version)
        {
            var preferences = new LegacyPreferences();
            preferences.Load(options);
            return preferences;
        }
    }
}
