using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Data;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Converter of display text into symbol names. This is used for
    /// editing symbol texts where symbol information is hidden. The
    /// hidden information is the leading '@' chatacter. This converter
    /// is also used for converting user formulae names from formula to
    /// display text.
    /// </summary>
    public class SymbolNameConverter : IValueConverter
    {
        /// <summary>
        /// Converts a symbol name into display text.  
        /// </summary>
        public object? Convert(object value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            Debug.Assert(targetType != null, nameof(targetType) + " != null");
            
            // Convert strings (only) for header text
            if (value is string symbolName && symbolName.Length > 1)
            {
                if (FormulaUtilities.IsUserDefinedFormula(symbolName)
                    && UserDefinedFormulaName.TryParse(symbolName) is { } formulaName)
                {
                    return formulaName.Name;
                }

                return symbolName.Substring(1);
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts display text into a symbol name.  
        /// </summary>
        public object ConvertBack(object value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            // Currently we only support converting back to string values
            if (targetType == typeof(string))
            {
                if (value is string symbolText)
                {
                    return FormulaUtilities.IsUserDefinedFormula(symbolText) ? 
                        symbolText : "@" + symbolText;
                }
            }

            throw new NotSupportedException("SymbolNameConverter: Can only convert TO string.");
        }

        public static SymbolNameConverter Default { get; } = new SymbolNameConverter();
    }
}
