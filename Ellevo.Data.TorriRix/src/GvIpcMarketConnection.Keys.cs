using System;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    public partial class GvIpcMarketConnection
    {
        private readonly partial struct HistoricQuoteKey
        {
            public Boolean Equals(HistoricQuoteKey other) => Symbol == other.Symbol && Date.Equals(other.Date);

            public override Boolean Equals(Object obj) => obj is HistoricQuoteKey other && Equals(other);

            public override Int32 GetHashCode() => HashCodeUtils.Combine(Symbol.GetHashCode(), Date.GetHashCode());
        }

        private sealed partial class LiveTableKey
        {
            public Boolean Equals(LiveTableKey other) =>
                other != null && Equals(Symbol, other.Symbol) && Date == other.Date && Equals(CurveVersion, other.CurveVersion) && IncludeEmptyTenors == other.IncludeEmptyTenors;
        }
    }
}
