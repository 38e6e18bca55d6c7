using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The step that fetches the curve dates of its symbols (the contracts of each underlier on its curve date, for its
    /// value type) and gives them as one list ordered by date, each date once.
    /// </summary>
    public class SelectedSymbolWithDatesFetcher<S> : GenericBarrier<S, ForwardCurveDate> where S : ISelectedMatrixSymbol
    {
        private readonly AsyncServerConnection _connection;

        public SelectedSymbolWithDatesFetcher(AsyncServerConnection connection, IEnumerable<S> sourceList) : base(sourceList)
        {
            _connection = connection;
        }

        public override async void Start()
        {
            var dates = new SortedDictionary<DateTime, ForwardCurveDate>();
            try
            {
                foreach (var symbol in _sourceList)
                {
                    var underlier = symbol.Leaf.Symbol;
                    var curveDate = symbol.CurveDate;
                    int valueType = (int)(symbol.SelectedValueType ?? ForwardCurveValueType.Price);

                    var query = QueryGenerators.GetChainSymbols(_connection)
                                               .Async
                                               .Where(row => row.Underlier == underlier
                                                   && row.CurveValueType == valueType
                                                   && row.CurveDate == curveDate
                                                   && row.DisplayDateTime != null)
                                               .Select(row => new ForwardCurveDate
                                               {
                                                   Date = row.DisplayDateTime.Value,
                                                   ContractName = row.PriceSymbol,
                                                   ContractMonth = row.ExpirationDate != null
                                                       ? row.ExpirationDate.Value.AsDateTime.ToString("MMM yy")
                                                       : null
                                               });

                    foreach (var date in await query.ToTask())
                        dates.TryAdd(date.Date, date);
                }

                Results = dates.Values.ToList();
                _status = SynchronizationStatus.Complete;
            }
            catch (Exception ex)
            {
                _errorMessage = $"Failed to fetch curve dates, reason:\n{ex.Message}.";
                Trace.TraceError($"SelectedSymbolWithDatesFetcher: {_errorMessage}");
                _status = SynchronizationStatus.Error;
                FireErrorMessagePropertyChange();
            }

            FireStatusPropertyChange();
        }
    }
}
