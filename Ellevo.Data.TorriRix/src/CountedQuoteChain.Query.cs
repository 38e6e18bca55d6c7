using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    partial class CountedQuoteChain
    {
        /// <summary>
        /// The live quotes of the futures of the chain's root in its trading session (Quote/ADVISE_CHAIN), one a contract.
        /// </summary>
        private LiveCollectionQueryResult<KnownFields, string, Quote> MakeQuery()
        {
            var root = _symbol.Expression;
            var session = ConvertSession(_symbol.TradeSession);
            return _connection.AdviseChain()
                .Where(row => row.OptionRoot == root && row.SecurityType == "F" && row.TradeSession == session)
                .OrderBy(row => row.PriceSymbol)
                .Select(row => new Quote
                {
                    ExpirationDate = row.ExpirationDate,
                    ContractName = row.PriceSymbol,
                    Last = row.Last,
                    PrevPrice = row.PrevLast,
                    MostRecentValue = row.MostRecentValue,
                    Open = row.Open,
                    High = row.High,
                    Low = row.Low,
                    Close = row.Close,
                    Volume = row.Volume,
                    OpenInterest = row.OpenInterest,
                });
        }
    }
}
