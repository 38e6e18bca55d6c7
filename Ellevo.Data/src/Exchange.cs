using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents an exchange.
    /// </summary>
    public class Exchange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Exchange"/> class with the given symbol and description.
        /// </summary>
        /// <param name="code">Symbol of the exchange</param>
        /// <param name="description">Description of the exchange</param>
        /// <exception cref="ArgumentNullException">The exception that is thrown when the <paramref name="code"/> parameter is <see langword="null"/>.</exception>
        public Exchange(string code, string description)
        {
            ExceptionHelpers.ThrowIfNull(code, nameof (code));
            
            Code = code;
            Description = description;
        }

        /// <summary>
        /// Gets the symbol of the exchange.
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// Gets the description of the exchange.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Returns a hash code of the current <see cref="Exchange" />.
        /// The hash code is built from the symbol.
        /// </summary>
        /// <returns>A hash of the symbol.</returns>
        public override int GetHashCode()
        {
            return Code.GetHashCode ();
        }
    }
}
