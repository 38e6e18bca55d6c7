/*
 * Small single-property interfaces exposing a code, description or nullable trade date.
 */
using System;

namespace Ellevo.Data
{
    public interface IWithCode
    {
        string Code { get; }
    }

    public interface IWithDescription
    {
        string Description { get; }
    }

    public interface IWithTradeDate
    {
        DateTime? TradeDate { get; }
    }
}
