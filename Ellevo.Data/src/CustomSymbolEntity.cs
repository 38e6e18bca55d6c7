/*
 * Base for entities that fetch their own time series and quotes; by default both calls pass this
 * entity to the matching facet taken from the connection, and subclasses may override either.
 */
using System;

namespace Ellevo.Data;

public abstract class CustomSymbolEntity : SymbolEntity
{
    #region Protected

    protected CustomSymbolEntity()
    { }

    #endregion

    #region Public

    #region Methods

    public virtual TimeSeries GetTimeSeries(MarketConnection connection, Aggregation aggregation, 
        Func<SymbolEntity, Aggregation, bool> lookupCachedTimeSeries = null) =>
        connection.AsFacet<TimeSeriesFacet>().GetTimeSeries(this, aggregation);

    public virtual Quote GetQuote(MarketConnection connection) => connection.AsFacet<QuoteFacet>().GetQuote(this);

    #endregion

    #endregion
}
