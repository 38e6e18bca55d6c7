/*
 * Builds the sorted set of contracts and their option groups for one selected matrix symbol. Start
 * waits for the symbol, then queries chain rows for its underlier on the selected curve date. It
 * asks the options facet for each row's option groups and pairs each group with its row. The
 * outcome is reported through Status and ErrorMessage, and PropertyChanged is raised once at the
 * end.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;
using static QuadeRex.NotifyPropertyChangedHelpers;
using Storm.DataSource;
using Storm.Layout;
using System.Globalization;

#pragma warning disable CS0067

namespace Storm.Ui
{
    public class MoneynessDatesFetcher : WithSynchronizationStatus, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until Start gets past the query. SortedSet drops entries that compare equal
        /// to one already added.
        /// </summary>
        public SortedSet<MoneynessContract> Results { get; private set; }

        public MoneynessDatesFetcher(ConnectionSet connections, SelectedMatrixSymbol symbol)
            : base()
        {
            _connection = connections.IpcConnection;
            _symbol = symbol;
            _optionsFacet = connections.AsFacet<OptionChainAnalyticsFacet>();
            Status = SynchronizationStatus.NotStarted;
        }

        public string ErrorMessage { get; private set; }

        public SynchronizationStatus Status { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Because this is async void, callers cannot await it and learn that it finished only
        /// through the Status change notification.
        /// </summary>
        internal async void Start()
        {
            try
            {
                // Waits until the selected symbol is ready, because SelectedForDate and Leaf are
                // read next.
                await _symbol;

                // The invariant culture keeps the text in the same form for every locale, so the
                // equality test against CurveDate in the query does not depend on local settings.
                var date = _symbol.SelectedForDate.AsDateTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

                var query = QueryGenerators.GetChainSymbols(_connection)
                                           .Async
                                           .Where(row => (row.Underlier == _symbol.Leaf.Symbol)
                                               && (row.CurveValueType == 0)
                                               && (row.CurveDate == date)
                                               && row.DisplayDateTime != null)
                                           .Select(row => new ForwardCurveDate
                                           {
                                               Date = row.DisplayDateTime.Value,
                                               ContractName = row.PriceSymbol,
                                               ContractMonth =
                                                   row.ExpirationDate != null
                                                       ? row.ExpirationDate.Value.AsDateTime.ToString("MMM yy")
                                                       : null
                                           });

                // Waits for the query to finish. If the query ends in Error, the exception thrown
                // here goes to the catch block.
                var tasks =
                    await query
                        .ToTask();

                // ToList runs the lazy GetOptionGroups once over the rows. The query is enumerated
                // in the same order for contracts, so groups[i] belongs to contracts[i].
                var groups = GetOptionGroups(query).ToList();
                var contracts = query.ToList();

                Results = new SortedSet<MoneynessContract>();
                for (int i = 0; i < contracts.Count(); i++)
                {
                    var liveList = groups[i];
                    // Waits until this contract's live list is filled before reading its Items.
                    await liveList;
                    foreach (var group in liveList.Items)
                        Results.Add(new MoneynessContract { Contract = contracts[i], OptionGroup = group });
                }

                Status = SynchronizationStatus.FullyCompleted;
            }
            catch (Exception ex)
            {
                // The null-conditional on Leaf keeps the message from throwing when the symbol
                // never resolved.
                var message = $"Failed to fetch contracts for symbol {_symbol.Leaf?.Symbol}, reason:\n{ex.Message}.";
                Trace.TraceError($"MoneynessDatesFetcher: {message}");
                Status = SynchronizationStatus.Error;
                ErrorMessage = message;
            }

            // Raised on both success and error, and only after Status and ErrorMessage are set.
            PropertyChanged?.Invoke(this, nameof(Status));
        }

        /// <summary>
        /// This is an iterator, so no facet request is made until the sequence is enumerated.
        /// </summary>
        private IEnumerable<LiveList<OptionGroupInfo>> GetOptionGroups(IEnumerable<ForwardCurveDate> dates)
        {
            foreach (var contract in dates)
            {
                var optionGroups = _optionsFacet.GetOptionGroups(contract.ContractName);

                yield return optionGroups;
            }
        }

        private AsyncServerConnection _connection;
        private SelectedMatrixSymbol _symbol;
        private OptionChainAnalyticsFacet _optionsFacet;
    }
}
#pragma warning restore CS0067
