/*
 * Maps moneyness percentages to the implied volatility of the nearest-strike option for one
 * underlier and option group, and pushes volatility updates to each request subscribed to a
 * percentage. When the quote or the ordered option list changes, RecalculateEverything rebuilds
 * the start index and length of each option side and a parallel list of strike-to-spot
 * percentages. GetIndexForPercentage then binary-searches the relevant side for the closest
 * percentage. An item change in the list is treated as a volatility update and reaches only
 * percentages whose chosen row matches. Both quote and query must report DownloadStatus.Ok before
 * values are produced; until then Subscribe returns WaitingForData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Storm
{
    internal class SingleSymbolDetails : IDisposable
    {
        private LastQuote _quote;
        private LiveCollectionQueryResult<KnownFields, MoneynessKey, OptionAnalytics> _query;
        /// <summary>
        /// Request id to the percentage, already scaled by 100, that it asked for.
        /// </summary>
        private Dictionary<RequestID, double> _subscriptionIds = new Dictionary<RequestID, double>();
        /// <summary>
        /// Percentage to the requests sharing it; an entry disappears with its last request,
        /// together with its place in _percentageSubscriptions.
        /// </summary>
        private Dictionary<double, HashSet<RequestID>> _subscribed = new Dictionary<double, HashSet<RequestID>>();
        private List<double?> _previousStrikes = new List<double?>();
        private SortedSet<double> _percentageSubscriptions = new SortedSet<double>();
        /// <summary>
        /// Indices of query rows chosen for some percentage, used to ignore item changes on rows no
        /// one watches; cleared on each recalculation.
        /// </summary>
        private Dictionary<int, double> _indexToPercentage = new Dictionary<int, double>();
        /// <summary>
        /// Parallel to the query rows: strike divided by spot, times 100, e.g. strike 95 with last
        /// 100 gives 95.
        /// </summary>
        private List<double> _percentages = new List<double>();
        private string _contractSymbol;
        /// <summary>
        /// Rows are sorted with one side first, so that side starts at 0 and the other starts at
        /// the first row whose CallPut differs from the first row's.
        /// </summary>
        private int _callStartIndex, _putStartIndex;
        private int _callLength, _putLength;
        /// <summary>
        /// Last price at the previous recalculation triggered by a property change, so that path
        /// recalculates only when it moves.
        /// </summary>
        private double? _prevLast;
        private string _optionGroup;

        public SingleSymbolDetails(LastQuote quote, LiveCollectionQueryResult<KnownFields, MoneynessKey, OptionAnalytics> query,
            string contractSymbol, string optionGroup)
        {
            _quote = quote;
            _query = query;
            _contractSymbol = contractSymbol;
            _optionGroup = optionGroup;

            _quote.PropertyChanged += OnQueryPropertyChanged;
            _query.PropertyChanged += OnQueryPropertyChanged;
            _query.ListChanged += OnQueryListChanged;
        }

        private void OnQueryListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                //Changed is called when an impVol is updated.
                var newIndex = e.NewIndex;

                // Rows not chosen for any percentage are skipped, since their volatility reaches
                // no subscriber.
                if (_indexToPercentage.ContainsKey(newIndex))
                {
                    var option = _query[newIndex];
                    foreach (var percentage in _percentageSubscriptions)
                    {
                        // The chosen row is recomputed per percentage because several percentages
                        // may map to the same row.
                        if (GetIndexForPercentage(percentage) == newIndex)
                        {
                            LaunchUpdates(percentage, option.ImpVol);
                        }
                    }
                }
            }
            //Notable even here if the last hasn't updated, so we must wait
            else if (_quote.DownloadStatus == DownloadStatus.Ok && _quote.Last != null
                                                                && _query.DownloadStatus == DownloadStatus.Ok)
            {
                // Any other list change such as an add, remove or reset can shift rows, so indices
                // are rebuilt, but only once a last price exists since percentages depend on it.
                RecalculateEverything();
            }
        }

        private void RecalculateEverything()
        {
            if (_query.Count == 0)
            {
                return;
            }

            var index = 0;
            _callStartIndex = _putStartIndex = 0;
            _callLength = _putLength = 0;
            _percentages.Clear();
            _indexToPercentage.Clear();
            // The first row's side defines which side starts at index 0.
            var putCallCompare = _query.First().CallPut;
            _previousStrikes.Clear();

            // After the reset above, a null side leaves both lengths at zero, so every lookup gets
            // an empty range and returns null.
            if (putCallCompare == null)
            {
                return;
            }

            foreach (var option in _query)
            {
                if (option.CallPut == CallPut.Call)
                {
                    _callLength += 1;
                    // Only the side differing from the first row's gets a non-zero start, taken at
                    // its first row.
                    _callStartIndex = (option.CallPut != putCallCompare && _callStartIndex == 0)
                        ? index
                        : _callStartIndex;
                }
                else
                {
                    _putLength += 1;
                    _putStartIndex = (option.CallPut != putCallCompare && _putStartIndex == 0)
                        ? index
                        : _putStartIndex;
                }

                _previousStrikes.Add(option.Strike);
                index++;
                double calculatedPercentage;
                // Falls back to the bid-ask midpoint when there is no last; if bid or ask is
                // missing the midpoint is null and the percentage becomes 0.
                if (_quote.Last != null)
                    calculatedPercentage = (option.Strike.GetValueOrDefault() / _quote.Last.GetValueOrDefault()) * 100;
                else
                {
                    var mid = (_quote.Bid + _quote.Ask)/2;
                    calculatedPercentage = (option.Strike.GetValueOrDefault() / mid) * 100 ?? 0;
                }

                _percentages.Add(calculatedPercentage);

            }

            // Pushes fresh volatilities to every subscribed percentage, since the chosen rows may
            // have changed.
            foreach (var sub in _percentageSubscriptions)
            {
                var optionsForSolve = GetOptionsForPercentage(sub);
                if (optionsForSolve != null)
                {
                    LaunchUpdates(sub, optionsForSolve.ImpVol);
                }
            }
        }

        private OptionAnalytics GetOptionsForPercentage(double sub)
        {
            var index = GetIndexForPercentage(sub);
            if (index == null)
            {
                return null;
            }

            //Need this to properly update the tracking the moneyness will switch sides
            //of the at the money strike
            _indexToPercentage[index.Value] = sub;
            return _query[index.Value];
        }

        private int? GetIndexForPercentage(double sub)
        {
            // Percentages below 100 search the put side, 100 and above the call side.
            var startingIndex = (sub < 100) ? _putStartIndex : _callStartIndex;
            var length = (sub < 100) ? _putLength : _callLength;
            // Strikes ascend within a side, so with a positive spot this slice is sorted as
            // BinarySearch needs.
            var range = _percentages.GetRange(startingIndex, length);

            if (!range.Any())
            {
                return null;
            }

            return startingIndex + NormalizeIndex(range, sub);
        }

        private static double? Format(double? d)
        {
            if (d == null)
            {
                return null;
            }

            // Turns a fractional volatility into a percentage truncated to one decimal, e.g.
            // 0.23456 becomes 234.56, then 234, then 23.4.
            d *= 1000;
            return ((long) d.Value)/ 10.0;
        }

        private static int NormalizeIndex(List<double> range, double sub)
        {
            // Returns the entry nearest sub; for range 90, 95, 100 and sub 97 the search misses
            // with complement 2, 100 is 3 away and 95 is 2, so index 1 is returned, and on a tie
            // the higher entry is kept.
            var index = range.BinarySearch(sub);
            if (index < 0)
            {
                // A miss past the end clamps to the last entry, which is then compared with the
                // one before it.
                index = ~index == range.Count ? range.Count - 1 : ~index;
                var indexBetter = index == 0 ? 0 : index - 1;

                //Working with the complement
                var distOriginal = Math.Abs(sub - range[index]);
                var distComplement = Math.Abs(sub - range[indexBetter]);

                if (distOriginal > distComplement)
                {
                    index = indexBetter;
                }
            }

            return index;
        }

        private void LaunchUpdates(double sub, double? impVol)
        {
            impVol = Format(impVol);
            // Percentages with no remaining subscribers are skipped.
            if (!_subscribed.TryGetValue(sub, out var ids))
            {
                return;
            }

            foreach (var id in ids)
            {
                var vol = impVol;
                OnNewUpdate(id, new UpdateValue(vol));
            }
        }

        private void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_quote.DownloadStatus == DownloadStatus.Ok && _query.DownloadStatus == DownloadStatus.Ok)
            {
                // Recalculates when the last price moved, and every time while it is null, since
                // bid and ask may have moved instead.
                if (_quote.Last != _prevLast || _quote.Last == null)
                {
                    RecalculateEverything();
                    _prevLast = _quote.Last;
                }
            }
            else if (_quote.DownloadStatus == DownloadStatus.Error)
            {
                // A quote error is sent to every request and takes precedence over a query error.
                OnUpdateError(_quote.ErrorDescription.ToString());
            }
            else if (_query.DownloadStatus == DownloadStatus.Error)
            {
                OnUpdateError(_query.ErrorDescription.ToString());
            }
        }

        private void OnUpdateError(string errorMessage)
        {
            foreach (var id in _subscriptionIds.Keys)
            {
                var msg = errorMessage;
                OnNewUpdate(id, new UpdateValue(msg, ReturnCode.Error));
            }
        }

        internal UpdateValue Subscribe(RequestID topicID, double moneynessPercentage)
        {
            // Scales a fraction to the units of _percentages, e.g. 0.95 to 95.
            moneynessPercentage *= 100;
            // The sorted set ignores a repeated percentage; the per-percentage set below records
            // every request.
            _percentageSubscriptions.Add(moneynessPercentage);
            _subscriptionIds[topicID] = moneynessPercentage;

            if (!_subscribed.ContainsKey(moneynessPercentage))
            {
                _subscribed[moneynessPercentage] = new HashSet<RequestID>();
            }

            _subscribed[moneynessPercentage].Add(topicID);

            if (_query.DownloadStatus == DownloadStatus.Ok && _quote.DownloadStatus == DownloadStatus.Ok)
            {
                // Recalculates first so the returned value reflects the current rows and spot.
                RecalculateEverything();
                var solve = GetOptionsForPercentage(moneynessPercentage);

                if (solve == null)
                {
                    return UpdateValues.Empty;
                }

                return new UpdateValue(Format(solve.ImpVol));
            }

            return UpdateValues.WaitingForData;
        }

        public event RequestUpdateHandler NewUpdate;

        private void OnNewUpdate(RequestID id, in UpdateValue val)
        {
            NewUpdate?.Invoke(id, val);
        }

        internal void Remove(RequestID reqId)
        {
            if (!_subscriptionIds.ContainsKey(reqId))
            {
                return;
            }

            var moneyness = _subscriptionIds[reqId];
            _subscriptionIds.Remove(reqId);

            if (!_subscribed.ContainsKey(moneyness))
            {
                return;
            }

            _subscribed[moneyness].Remove(reqId);
            // The last request for a percentage removes it entirely, so HasSubscriptions turns
            // false once every percentage is gone.
            if (_subscribed[moneyness].Count == 0)
            {
                _subscribed.Remove(moneyness);
                _percentageSubscriptions.Remove(moneyness);
            }
        }

        public bool HasSubscriptions => _percentageSubscriptions.Count != 0;

        public string ContractSymbol => _contractSymbol;

        public string OptionGroup => _optionGroup;

        public void Dispose()
        {
            _quote.PropertyChanged -= OnQueryPropertyChanged;
            _query.PropertyChanged -= OnQueryPropertyChanged;
            _query.ListChanged -= OnQueryListChanged;

            _percentageSubscriptions.Clear();
            _subscriptionIds.Clear();
            _subscribed.Clear();

            // References are dropped here, so the instance is not meant to be used after Dispose.
            _quote = null;
            _percentageSubscriptions = null;
            _query = null;
            _subscriptionIds = null;
            _subscribed = null;
        }
    }
}
