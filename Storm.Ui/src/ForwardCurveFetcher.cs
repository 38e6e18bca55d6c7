/*
 * Gathers forward-curve dates for a set of selected symbols and merges them into one ordered
 * collection. Start first waits for every symbol's metadata, then builds one query per curve date
 * in each symbol's date range and waits on all of them, reporting progress under two separate
 * labels. Only queries that ran to completion contribute rows, and the SortedSet drops entries its
 * default comparer treats as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    internal class ForwardCurveFetcher : ICombinedFetcher<IEnumerable<ForwardCurveDate>>
    {
        private readonly IEnumerable<SelectedForwardCurveSymbol> _symbols;
        private readonly AsyncServerConnection _connection;
        private readonly TimeZoneDisplay _timeZone;
        private readonly bool _skipWeekends;

        public ForwardCurveFetcher(AsyncServerConnection connection, IEnumerable<SelectedForwardCurveSymbol> symbols,
            TimeZoneDisplay timeZone, bool skipWeekends = true)
        {
            _symbols = symbols;
            _connection = connection;
            _timeZone = timeZone;
            _skipWeekends = skipWeekends;
        }

        public async Task<IEnumerable<ForwardCurveDate>> Start(IProgress<FetcherProgress> progress = null,
            CancellationToken ct = default)
        {
            await FetcherUtils.WhenAll(_symbols.Select(s => s.WaitAsync()), progress, ct, "Downloading metadata");
            // ToList fixes the task set: the chained Select and iterator are lazy, so enumerating
            // them twice would create and run a second set of queries.
            var pending = _symbols.SelectMany(s => GetQueries(s)).ToList();
            await FetcherUtils.WhenAll(pending, progress, ct, "Downloading forward curve dates");
            return new SortedSet<ForwardCurveDate>(pending
                .Where(t => t.Status == TaskStatus.RanToCompletion)
                .SelectMany(s => s.Result));
        }

        private IEnumerable<Task<IEnumerable<ForwardCurveDate>>> GetQueries(SelectedForwardCurveSymbol symbol)
        {
            // _skipWeekends is passed through, so the range may leave out weekend days.
            foreach (var date in symbol.CurveDate.GetDatesTo(symbol.CurveDateTo, _skipWeekends))
                yield return Query(symbol, date);
        }

        private async Task<IEnumerable<ForwardCurveDate>> Query(SelectedForwardCurveSymbol symbol, ICurveDate curveDate)
        {
            var query = QueryGenerators.GetForwardCurve(_connection).Awaitable
                .Where(row =>
                    row.CurveRoot == symbol.Leaf.Symbol &&
                    row.CurveValueType == 0 &&
                    row.DisplayDateTime != default);

            if (symbol.IncludeEmptyTenors.HasValue)
                query = query.Where(row =>
                    row.IncludeEmptyTenors == symbol.IncludeEmptyTenors.Value);

            if (!string.IsNullOrEmpty(curveDate.DateString))
            {
                var (date, curveDateType) = CurveDateUtils.GetCurveDate(curveDate.DateString, _timeZone);
                // Latest becomes the literal "latest" filter except for roots matching
                // IsDataVeldeliaRoot, which get no date filter; Next also gets no date filter.
                date = curveDateType switch
                {
                    CurveDateUtils.CurveDateType.Latest => ForwardCurveHelpers.IsDataVeldeliaRoot(symbol.Leaf.Symbol) ? null : "latest",
                    CurveDateUtils.CurveDateType.Next => null,
                    _ => date
                };

                if (date != null)
                    query = query.Where(row => row.CurveDate == date);
            }

            var curveVersion = symbol.SelectedVersion;
            // Final versions add no version filter, so rows of any version match.
            if (!curveVersion.IsFinal)
                query = query.Where(row => row.CurveVersion == curveVersion.Name);

            var raw = await query.Select(r => ValueTuple.Create(r.PriceSymbol, r.DisplayDateTime));

            // Rows with no DisplayDateTime are dropped here. ContractMonth uses the current
            // culture, giving the abbreviated month name followed by a two-digit year.
            return raw
                .Where(x => x.Item2.HasValue)
                .Select(x => new ForwardCurveDate
                {
                    Date = x.Item2.Value,
                    ContractName = x.Item1,
                    ContractMonth = x.Item2.Value.ToString("MMM yy")
                });
        }
    }
}
