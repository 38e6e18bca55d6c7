using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using QuadeRex;

namespace Ellevo.Data
{
    /// <summary>
    /// Changed (includes reset) received for the numerical index and the field
    /// </summary>
    public enum QuoteChainChangedType
    {
        Reset,
        ItemChanged,
        // Names callers give to the members above, and members of their own.
        Updated = ItemChanged
    }

    /// <summary>
    /// Get access to quote chain facet
    /// </summary>
    public interface QuoteChainFacet : MarketConnection
    {
        /// <summary>
        /// Get quote chain with underlier symbol
        /// </summary>
        QuoteChain GetQuoteChain(ChainUnderlierEntity symbol);
    }

    /// <summary>
    /// Get quote for all contract in the quote chain
    /// </summary>
    public interface QuoteChain : IDisposable, WithSynchronizationStatus
    {
        /// <summary>
        /// Number of active months
        /// </summary>
        int NumberOfMonths { get; }

        /// <summary>
        /// Default field
        /// </summary>
        Field<double?> DefaultField { get; }

        /// <summary>
        /// Available fields
        /// </summary>
        IEnumerable<Field> AvailableFields { get; }

        /// <summary>
        /// Get the contract name in the row
        /// </summary>
        string GetContractName(int month);

        /// <summary>
        /// Get the field based on the type and month
        /// </summary>
        /// <typeparam name="T"> Type corresponding to the field</typeparam>
        T Get<T>(Field<T> field, int month);
        /// <summary>
        ///     Raised when a quote chain entry modified.
        /// </summary>
        event EventHandler<QuoteChainChangedEventArgs> Changed;
    }
}
