using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides helper methods for handling <see cref="EmptyQuote"/> instances.
    /// </summary>
    internal static class EmptyQuoteHelpers
    {
        public static EmptyQuote EmptyInstance { get; } = new EmptyQuote();

        /// <summary>
        /// An array of only symbol <see cref="Field"/> instance.
        /// </summary>
        public static readonly Field[] JustSymbolField = new[] { Data.Fields.Symbol };

        /// <summary>
        /// Provides an enumeration of fields for given symbol-
        /// </summary>
        /// <param name="symbol">The symbol.</param>
        /// <returns>An enumeration of <see cref="Field"/> instances.</returns>
        public static IEnumerable<Field> GetFieldsForSymbol(string symbol)
        {
            return symbol == null ? EmptyEnumerable<Field>.Instance : JustSymbolField;
        }
    }
}
