using System;
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// The most basic (low level) interface to fetch data defined in symbol info types.
    /// </summary>
    public interface QuoteFacet : MarketConnection
    {
        /// <summary>
        /// Fields that the IQuoteFacet supports for use in GetQuote.
        /// Ultimately this will be most or all FieldInfo, but for now
        /// it's a combination of single symbol and derived field types.
        /// </summary>
        IEnumerable<Field> QuoteFields { get; }

        /// <summary>
        /// Fetch a generic observeable to access any of the available statistics
        /// with just two overrides to the caller responsibiility on the client side.
        /// </summary>
        Quote GetQuote(string symbol);

        /// <summary>
        /// Fetch a generic observeable to access any of the available statistics
        /// based on an existing (symbol) entity.  This signature generally avoids
        /// the parsing overhead that comes from using a string, but the full
        /// entity will often need to be fetched prior to issuing this method.
        /// </summary>
        Quote GetQuote(SymbolEntity symbolEntity);

        /// <summary>
        /// Services may have defaults - columns that are configured server side,
        /// possibly based on license, pricing permissions, legacy defaults, etc.
        /// </summary>
        ReadOnlyArray<QuoteViewColumnSpec> DefaultColumns { get; }
    }

    /// <summary>
    /// Live quote of a symbol
    /// </summary>
    public interface Quote : FieldValueReader, WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Raised when the value of a field changes
        /// </summary>
        event Action<Quote, Field> Changed;

        /// <summary>
        /// Fields available in the quote
        /// </summary>
        IEnumerable<Field> Fields { get; }

        /// <summary>
        /// Raised when the set of available fields changes
        /// </summary>
        event Action<Quote> FieldsChanged;
    }

}
