/*
 * Pairs each symbol with a time zone and then reports full completion; with no connection every
 * zone is null, otherwise one resolved zone is shared by all symbols.
 */
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using Ellevo.Data;
using System;

namespace Storm.Ui
{
    public class IntradayTimeZoneFetcher : GenericBarrier<string, Tuple<string, TimeZoneInfo>>
    {
        public IntradayTimeZoneFetcher(IEnumerable<string> symbols, MarketConnection connection)
            : base(symbols)
        {
            _connection = connection;
        }

        public override void Start()
        {
            if (_connection is null)
            {
                Results = Sources.Select(x => Tuple.Create(x, (TimeZoneInfo)null));
                _status = SynchronizationStatus.FullyCompleted;
                FireStatusPropertyChange();
                return;
            }

            // Only the first symbol is resolved, so Sources must be non-empty here, as First
            // throws on an empty sequence.
            var result = _connection.Resolve(Sources.First());

            result.OnResolved(() =>
            {
                Results = Sources.Select(x => Tuple.Create(x, result.TryGetTimeZone()));
                // Results is assigned before the status and the change notification, so listeners
                // already find it filled.
                _status = SynchronizationStatus.FullyCompleted;
                FireStatusPropertyChange();
            });
        }

        private readonly MarketConnection _connection;
    }
}
