/*
 * Keeps a flat list of quote rows, split into groups by header rows, in the comparer's order by
 * reassigning each row proxy's BindableQuote rather than reordering the list itself. When a
 * sort-column property of an attached quote is about to change, its notification is suppressed and
 * the quote is queued. A single 250 ms dispatcher timer then sorts the whole batch in
 * TrySortQuotes and releases the staged notifications. A group with one changed quote gets an
 * insertion-style move, while a group with several is fully re-sorted. Changing the sort columns
 * stops the timer and flushes the queue first, and nothing sorts while IsSortingDisabled is set,
 * which the constructor does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Windows.Controls.Data
{
    public class BindableQuoteSorter : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Row proxies supplied by the caller; this class reassigns their BindableQuote values but
        /// never changes the list's items or length.
        /// </summary>
        private readonly IList<BindableQuoteProxy> _quotes;
        private readonly BindableQuoteComparer _quoteComparer;
        /// <summary>
        /// Non-null only between StartSortingTimer and StopSortingTimer, so a null value means no
        /// batch is waiting to be sorted.
        /// </summary>
        private DispatcherTimer _sortingTimer;
        /// <summary>
        /// Quotes whose sort-column change was suppressed but not yet sorted; drained by the timer
        /// tick or by FlushUpdatedQuotes.
        /// </summary>
        private readonly HashSet<BindableQuoteProxy> _updatedQuotes;

        /// <summary>
        /// Prevents concurrent preview property change notifications during a quote sorting operation.
        /// </summary>
        private bool _sortingInProgress;

        private static readonly TimeSpan SortingInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Called after SortQuoteGroup rewrites a group, with that group's bounds.
        /// </summary>
        private readonly Action<QuoteGroupInfo> _onGroupSortedAction;
        private bool _isSortingDisabled;

        public BindableQuoteSorter(string symbolColumnId, IList<BindableQuoteProxy> quotes, Action<QuoteGroupInfo> onGroupSortedAction)
        {
            if (symbolColumnId == null)
                throw new ArgumentNullException(nameof(symbolColumnId));

            // Sorting starts disabled; until a caller clears IsSortingDisabled, the Try* methods
            // and the event handlers do nothing.
            IsSortingDisabled = true;
            _quotes = quotes;
            _onGroupSortedAction = onGroupSortedAction;
            _quoteComparer = new BindableQuoteComparer(symbolColumnId);
            _quoteComparer.ImplicitLastSortColumn = new ColumnSortOrder()
            {
                ColumnId = symbolColumnId,
                QuoteProperty = nameof(BindableQuote.SymbolName),
                Direction = ListSortDirection.Ascending
            };
            // IsSortingEnabled reads the comparer's IsSorting, so each sort order change in the
            // comparer is also reported as an IsSortingEnabled change before being forwarded.
            _quoteComparer.QuoteSortOrderChanged += (sender, args) =>
            {
                PropertyChanged?.Invoke(this, nameof(IsSortingEnabled));
                QuoteSortOrderChanged?.Invoke(this, args);
            };
            _updatedQuotes = new HashSet<BindableQuoteProxy>();
        }

        public event QuoteSortOrderChangedEventHandler QuoteSortOrderChanged;

        private void RaiseSortOrderChangedEvent()
        {
            QuoteSortOrderChanged?.Invoke(this, new QuoteSortOrderChangedEventArgs(SortColumns));
        }

        public class QuoteSortActivityNotificationEventArgs : EventArgs
        {
            public SortingInfo SortingInfo;

            public QuoteSortActivityNotificationEventArgs(SortingInfo sortingInfo)
            {
                SortingInfo = sortingInfo;
            }
        }

        public delegate void QuoteSortActivityNotificationHandler(object sender, QuoteSortActivityNotificationEventArgs args);

        public event QuoteSortActivityNotificationHandler QuoteSortNotification;

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaiseSortActivityChanged(SortingInfo info)
        {
            QuoteSortNotification?.Invoke(this, new QuoteSortActivityNotificationEventArgs(info));
        }

        public IEnumerable<ColumnSortOrder> SortColumns => _quoteComparer.SortColumns;
        public bool IsInitialized => _quoteComparer.IsInitialized;
        public bool IsSorting => _quoteComparer.IsSorting;

        /// <summary>
        /// Will return true if sorting is enabled on the control.
        /// </summary>
        public bool IsSortingEnabled => !IsSortingDisabled && _quoteComparer.IsSorting;

        /// <summary>
        /// Sorting is fully disabled.
        /// </summary>
        public bool IsSortingDisabled
        {
            get => _isSortingDisabled;
            set
            {
                // Raises only on an actual change; the constructor's first set does raise, but no
                // handler can be attached yet.
                if (_isSortingDisabled != value)
                {
                    _isSortingDisabled = value;
                    PropertyChanged?.Invoke(this, nameof(IsSortingEnabled));
                }
            }
        }

        public int Count => _quoteComparer.Count;

        /// <summary>
        /// Adding the same handlers twice would deliver each event twice, so each attach should be
        /// paired with DetachQuote.
        /// </summary>
        public void AttachQuote(BindableQuoteProxy quote)
        {
            if (quote == null)
                return;
            quote.SymbolChanged += OnQuoteSymbolChanged;
            quote.PreviewPropertyChanged += OnQuotePreviewPropertyChanged;
        }

        public void DetachQuote(BindableQuoteProxy quote)
        {
            if (quote == null)
                return;
            quote.SymbolChanged -= OnQuoteSymbolChanged;
            quote.PreviewPropertyChanged -= OnQuotePreviewPropertyChanged;
        }

        public void SortByColumns(IEnumerable<ColumnSortOrder> sortBy)
        {
            // The pending batch is not sorted: the timer is stopped and queued quotes only get
            // their staged notifications before the comparer's order changes. ClearSortOrder,
            // AddOrToggleSortByColumn and RemoveSortByColumn do the same.
            StopSortingTimer();
            FlushUpdatedQuotes();
            _quoteComparer.SortByColumns(sortBy);
        }

        public void ClearSortOrder()
        {
            StopSortingTimer();
            FlushUpdatedQuotes();
            _quoteComparer.ClearSortOrder();
            // Only ClearSortOrder reports ClearedSorting here; other order changes reach listeners
            // through the comparer's QuoteSortOrderChanged.
            RaiseSortActivityChanged(SortingInfo.ClearedSorting);
        }

        public ColumnSortOrder AddOrToggleSortByColumn(ColumnSortOrder sortBy, bool removeAllExisting)
        {
            StopSortingTimer();
            FlushUpdatedQuotes();
            return _quoteComparer.AddOrToggleSortByColumn(sortBy, removeAllExisting);
        }

        public bool RemoveSortByColumn(string columnId)
        {
            StopSortingTimer();
            FlushUpdatedQuotes();
            return _quoteComparer.RemoveSortByColumn(columnId);
        }

        public (int Index, ColumnSortOrder? sortInfo) TryGetColumn(string columnId)
        {
            return _quoteComparer.TryGetColumn(columnId);
        }

        /// <summary>
        /// Sorts every group from one snapshot of row contents; groups don't overlap and each reads
        /// only its own range, so rows rewritten for one group don't affect the next.
        /// </summary>
        public void TrySortAllQuotes()
        {
            if (!IsSortingEnabled)
                return;
            var groups = GetQuoteListGroups().ToList();
            var allQuotes = _quotes.Select(q => q.BindableQuote).ToList();
            foreach (var group in groups)
            {
                SortQuoteGroup(group, allQuotes);
            }
            RaiseSortActivityChanged(SortingInfo.Sorted);
        }

        public void TrySortQuotes(IEnumerable<BindableQuoteProxy> quotesToSort)
        {
            if (!IsSortingEnabled)
                return;
            try
            {
                // While set, OnQuotePreviewPropertyChanged ignores changes, so the reassignments
                // below don't queue quotes again.
                _sortingInProgress = true;

                // NOTE: This operation sorts a per-group subset of the original quote listing as an anti-flickering measure.

                // For each group, either the single updated quote is moved into place, or the whole group is re-sorted
                // when more than one of its quotes was updated.
                Dictionary<QuoteGroupInfo, (int Index, BindableQuoteProxy Quote)> minimalSortingInfo = new Dictionary<QuoteGroupInfo, (int Index, BindableQuoteProxy Quote)>();

                // Snapshot of the bare bindable quotes in their current order.
                var allQuotesList = _quotes.Select(q => q.BindableQuote).ToList();

                // Header rows are never sorted, and quotes no longer in the list are skipped.
                foreach (var quote in quotesToSort.Where(q => !q.IsGroup()))
                {
                    int currentIndex = _quotes.IndexOf(quote);

                    if (currentIndex < 0)
                        continue;

                    // Reuses a recorded group containing the index (the strict lower bound
                    // excludes its header); a miss yields the default struct, whose Count is 0,
                    // and the group is then found by scanning for headers.
                    var currentGroup = minimalSortingInfo.Keys.FirstOrDefault(g => g.StartIndex < currentIndex && currentIndex <= g.EndIndex);
                    if (currentGroup.Count == 0)
                        currentGroup = GetQuoteGroupFromIndex(currentIndex);
                    // The first changed quote in a group records its index; a second one replaces
                    // it with (-1, null), marking the group for a full sort. Example: quotes at
                    // rows 4 and 6 of group (3,8) leave (-1, null).
                    if (!minimalSortingInfo.TryGetValue(currentGroup, out var minSortInfo))
                    {
                        minimalSortingInfo[currentGroup] = (currentIndex, quote);
                    }
                    else
                    {
                        minimalSortingInfo[currentGroup] = (-1, null);
                    }
                }

                // Groups with Count 0 or 1 are skipped, since one quote or none cannot be out of
                // order.
                foreach (var groupSortItem in minimalSortingInfo.Where(x => x.Key.Count > 1))
                {
                    var (groupInfo, quoteInfo) = (groupSortItem.Key, groupSortItem.Value);
                    if (quoteInfo.Index >= 0)
                    {
                        // This quote should be the only one out of sync, so we can just find its new place in the order, insert and slide the items in between.
                        OrderSingleQuote(quoteInfo.Index, groupInfo.StartIndex, groupInfo.EndIndex);
                    }
                    else
                    {
                        // The snapshot is still valid here because earlier moves only touched
                        // other, non-overlapping groups.
                        SortQuoteGroup(groupInfo, allQuotesList);
                    }
                }
                RaiseSortActivityChanged(SortingInfo.Sorted);

            }
            finally
            {
                // Runs even when sorting throws, so notifications suppressed in
                // OnQuotePreviewPropertyChanged are still released; the flag is cleared only
                // afterwards.
                foreach (var quote in quotesToSort)
                {
                    quote.TryRaiseStagedPropertyChangeNotification();
                }

                _sortingInProgress = false;
            }
        }

        public void TrySortOnRemovedItems(IEnumerable<(int index, BindableQuoteProxy quote)> removedItems)
        {
            if (!IsSortingEnabled)
                return;
            // Only a removed header can join two groups into one unsorted run; removing plain
            // quotes leaves each group in order.
            if (!removedItems.Any(item => item.quote?.IsGroup() == true))
                return;
            var ranges = GetContinuosQuoteRanges(removedItems);
            var groupsToSort = new HashSet<QuoteGroupInfo>();
            // Indices are positions before removal, so indexOffset subtracts rows of earlier
            // ranges. Example: removed 2 and 3 (one a header) and 7 give ranges [2,3] and [7,7],
            // and the second maps to current index 7 - 2 = 5.
            int indexOffset = 0;
            foreach (var range in ranges)
            {
                int idx = range.StartIndex - indexOffset;
                // The gap is checked in the current list: both rows beside it must be quotes, so
                // the rows once split by the header now form one run, and a group already queued
                // that covers idx is not added twice.
                if (range.HasHeaders && idx > 0 && idx < _quotes.Count && _quotes[idx].IsGroup() == false && _quotes[idx - 1].IsGroup() == false &&
                    groupsToSort.Any(g => g.StartIndex < idx && idx <= g.EndIndex) == false)
                {
                    groupsToSort.Add(GetQuoteGroupFromIndex(idx));
                }
                indexOffset += range.Count;
            }

            foreach (var group in groupsToSort)
            {
                // Each group gets a fresh snapshot because an earlier SortQuoteGroup call may have
                // rewritten rows.
                SortQuoteGroup(group, _quotes.Select(q => q.BindableQuote).ToList());
            }
            RaiseSortActivityChanged(SortingInfo.Sorted);
        }

        private void SortQuoteGroup(QuoteGroupInfo group, List<BindableQuote> allQuotes)
        {
            // A header with no quotes, or the (-1,-1) value for an out-of-range index, does
            // nothing and skips the callback.
            if (group.Count == 0)
                return;
            // A StartIndex of -1 is the run before the first header; it has no header row to
            // rewrite, so writing starts at row 0.
            bool hasGroupInfo = group.StartIndex >= 0;
            int writeIndex = hasGroupInfo ? group.StartIndex : 0;
            if (hasGroupInfo)
                _quotes[writeIndex++].BindableQuote = allQuotes[group.StartIndex];

            // Example: with 10 rows, group (6,9) and a null InputSymbol on row 9, g2 is 8, so the
            // trailing input row stays last and unsorted.
            int g2 = AdjustEndIndexIfLastGroup(group.EndIndex);

            // Clear any stale chain info.
            var chainItems = _quotes.Slice(writeIndex, g2 + 1).Where(q => q.IsChainItem);
            if (chainItems.Any())
                ClearQuoteChainInfo(chainItems);

            // Read from the snapshot rather than the live rows, because the loop below reassigns
            // the very proxies it would otherwise read.
            var group2 = ListHelpers.Slice(allQuotes, group.StartIndex + 1, g2 + 1);
            // OrderBy is a stable sort, so quotes the comparer ranks equal keep their previous
            // relative order.
            var orderedQuotes = group2.OrderBy(bq => bq, _quoteComparer);
            foreach (var orderedQuote in orderedQuotes)
            {
                _quotes[writeIndex++].BindableQuote = orderedQuote;
            }

            _onGroupSortedAction?.Invoke(group);
        }

        /// <summary>
        /// Moves the quote at the given index to its sorted position within the group and returns its new index.
        /// </summary>
        private int OrderSingleQuote(int currentIndex, int groupStartIndex, int groupEndIndex)
        {
            // Returns -1 without moving anything when the index lies outside the list or outside
            // the given group bounds.
            if (currentIndex < 0 || currentIndex >= _quotes.Count || currentIndex < groupStartIndex || currentIndex > groupEndIndex)
                return -1;
            var currentQuote = _quotes[currentIndex].BindableQuote;

            // Determine whether to compare above or below
            int lastInsertIndex = currentIndex;
            // The upward pass shifts each greater neighbour down one row, stopping before the
            // header at groupStartIndex, or at row 0 when it is -1. Example: rows 1..4 hold
            // 1,3,5,2 and the quote at row 4 is 2; 5 moves to row 4, 3 to row 3, 1 stops the scan,
            // and 2 lands at row 2, giving 1,2,3,5.
            for (int i = currentIndex - 1; i > groupStartIndex; i--)
            {
                if (_quoteComparer.Compare(_quotes[i].BindableQuote, currentQuote) <= 0)
                    break; // The other quote is no longer greater than the sorted one, we've reached where it should be.
                _quotes[lastInsertIndex].BindableQuote = _quotes[i].BindableQuote;
                lastInsertIndex = i;
            }

            // If the upward pass moved nothing, a downward pass shifts each smaller neighbour up
            // instead. Ties stop both passes, so a quote never jumps past one it compares equal
            // to.
            if (lastInsertIndex < currentIndex)
            {
                _quotes[lastInsertIndex].BindableQuote = currentQuote;
            }
            else
            {
                // The trailing empty input row is excluded, so no quote is swapped with it.
                int stopIndex = AdjustEndIndexIfLastGroup(groupEndIndex);
                for (int i = currentIndex + 1; i <= stopIndex; i++)
                {
                    if (_quoteComparer.Compare(_quotes[i].BindableQuote, currentQuote) >= 0)
                        break; // The other quote is now greater than the sorted one, we've reached where it should be.
                    _quotes[lastInsertIndex].BindableQuote = _quotes[i].BindableQuote;
                    lastInsertIndex = i;
                }

                if (lastInsertIndex > currentIndex)
                    _quotes[lastInsertIndex].BindableQuote = currentQuote;
            }

            // Equals currentIndex when the quote was already in place.
            return lastInsertIndex;
        }

        /// <summary>
        /// Excludes the trailing empty input row from the end index when the group ends at the last row of the list.
        /// </summary>
        private int AdjustEndIndexIfLastGroup(int groupEndIndex)
        {
            bool isLastGroup = (groupEndIndex == _quotes.Count() - 1 &&
                                _quotes.LastOrDefault()?.InputSymbol == null);

            if (!isLastGroup)
                return groupEndIndex;
            return groupEndIndex - 1;
        }

        private void ClearQuoteChainInfo(IEnumerable<BindableQuoteProxy> quotes)
        {
            // Null entries are skipped by the null-conditional call.
            foreach (var quote in quotes.Safe())
            {
                quote?.ClearChainInfo();
            }
        }

        /// <summary>
        /// Walks the rows once and splits them at header rows, each group running from its header
        /// to the row before the next header. The first group always starts at -1 and covers the
        /// rows before the first header, even when there are none. Example: rows Q,Q,H,Q,Q,H give
        /// (-1,1), (2,4) and (5,5), the last having Count 0.
        /// </summary>
        private IEnumerable<QuoteGroupInfo> GetQuoteListGroups()
        {
            List<QuoteGroupInfo> groups = new List<QuoteGroupInfo>();
            int currentGroupIndex = -1;
            int currentNoGroupStart = -1; // Will be -1 even if grouping is not active.

            void AddGroup(string name, int from, int to)
            {
                groups.Add(new QuoteGroupInfo(name, from, to));
            }

            for (int i = 0; i < _quotes.Count; i++)
            {
                var quote = _quotes[i];
                if (quote.IsGroup())
                {
                    // The name is the header's input symbol expression, or empty for the leading
                    // headerless group or a header without one.
                    var currentGroupId = currentGroupIndex >= 0 ? _quotes[currentGroupIndex].InputSymbol?.Expression : String.Empty;
                    AddGroup(currentGroupId ?? String.Empty, currentGroupIndex, i - 1);

                    // New grouping, so reset        
                    currentGroupIndex = i;
                    currentNoGroupStart = -1;
                    continue;
                }

                if (currentNoGroupStart == -1 && (int)quote.ChainPosition != (int)QuoteChainPosition.None)
                {
                    currentNoGroupStart = i;
                    continue;
                }

                if (currentNoGroupStart != -1 && (int)quote.ChainPosition == (int)QuoteChainPosition.None)
                {
                    // no-grouping group ended.
                    currentNoGroupStart = -1;
                }
            }

            // Adds the final group, from the last header (or -1 when there is none) to the last
            // row; an empty list yields (-1,-1) with Count 0.
            if (currentGroupIndex < _quotes.Count)
            {
                var currentGroupId = currentGroupIndex >= 0 ? _quotes[currentGroupIndex].InputSymbol?.Expression : String.Empty;
                AddGroup(currentGroupId ?? String.Empty, currentGroupIndex, _quotes.Count - 1);
            }

            return groups;
        }

        /// <summary>
        /// Scans up to the nearest header at or above index and down to the row before the next
        /// header, giving StartIndex -1 when none is above. Example: rows H,Q,Q,H,Q and index 2
        /// give (0,2); when index is itself a header, that header starts the group.
        /// </summary>
        private QuoteGroupInfo GetQuoteGroupFromIndex(int index)
        {
            if (index < 0 || index >= _quotes.Count)
                return new QuoteGroupInfo(null, -1, -1);

            int start = index;
            while (start >= 0 && !_quotes[start].IsGroup())
                start--;
            int end = index + 1;
            while (end < _quotes.Count && !_quotes[end].IsGroup())
                end++;
            var currentGroupId = start >= 0 ? _quotes[start].BindableQuote?.InputSymbol?.Expression : String.Empty;
            return new QuoteGroupInfo(currentGroupId, start, end - 1);
        }

        /// <summary>
        /// An inclusive run of removed indices, so [2,3] has Count 2; HasHeaders records whether
        /// any removed row in it was a group header.
        /// </summary>
        [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
        private readonly struct QuoteRange
        {
            public int StartIndex { get; }
            public int EndIndex { get; }

            public bool HasHeaders { get; }
            public int Count => EndIndex - StartIndex + 1;

            public QuoteRange(int startIndex, int endIndex, bool hasHeaders)
            {
                StartIndex = startIndex;
                EndIndex = endIndex;
                HasHeaders = hasHeaders;
            }

            public string DebuggerDisplay => $"[{StartIndex},{EndIndex}], Headers: {HasHeaders}";
        }

        /// <summary>
        /// Groups a list of indexed bindable quotes into continuous ranges.
        /// </summary>
        private IEnumerable<QuoteRange> GetContinuosQuoteRanges(IEnumerable<(int index, BindableQuoteProxy quote)> items)
        {
            var ranges = new List<QuoteRange>();

            void AddGroup(int from, int to, bool hasHeaders)
            {
                ranges.Add(new QuoteRange(from, to, hasHeaders));
            }

            int currentStartIndex = -1;
            int lastIndex = -1;
            bool hasHeaders = false;
            // Items are visited in index order, so unsorted input still forms correct runs; a
            // repeated index extends the current run, and empty input yields no ranges. Example:
            // 2,3,7 give [2,3] and [7,7].
            foreach (var item in items.OrderBy(item => item.index))
            {
                int idx = item.index;

                if (lastIndex >= 0 && idx - lastIndex > 1)
                {
                    // New group started, end the last.
                    AddGroup(currentStartIndex, lastIndex, hasHeaders);
                    hasHeaders = false;

                    currentStartIndex = idx;
                    lastIndex = idx;
                }
                else if (currentStartIndex < 0)
                {
                    currentStartIndex = idx;
                    lastIndex = idx;
                }
                else
                {
                    lastIndex = idx;
                }

                // Applied after the branch, so an item that opens a new run counts toward that
                // run's HasHeaders, not the one just closed.
                hasHeaders |= item.quote.IsGroup();
            }

            if (currentStartIndex >= 0 && lastIndex >= 0)
            {
                // Add any remaining group in progress.
                AddGroup(currentStartIndex, lastIndex, hasHeaders);
            }
            return ranges;
        }

        #region Quote group resorting

        private void OnSortingTimerTick(object sender, EventArgs e)
        {
            // Ignores a tick arriving after StopSortingTimer has already cleared the timer.
            if (_sortingTimer == null)
                return;
            // Stopping and clearing on the first tick makes each batch sort once; the next queued
            // change starts a new timer.
            StopSortingTimer();
            if (_updatedQuotes.Any())
            {
                // At a timed interval, sort all quotes updated since the last tick in one lump.
                var quotesToSort = _updatedQuotes.ToList();

                _updatedQuotes.Clear();

                TrySortQuotes(quotesToSort);
            }
        }

        private void StartSortingTimer(TimeSpan interval)
        {
            if (_sortingTimer == null)
                _sortingTimer = new DispatcherTimer(interval, DispatcherPriority.Normal, OnSortingTimerTick, System.Windows.Threading.Dispatcher.CurrentDispatcher);
            else
            {
                _sortingTimer.Stop();
                _sortingTimer.Interval = interval;
            }
            _sortingTimer.Start();
        }

        private void StopSortingTimer()
        {
            _sortingTimer?.Stop();
            _sortingTimer = null;
        }

        private void FlushUpdatedQuotes()
        {
            // Releases the held-back notifications of queued quotes without sorting them; the
            // queue is copied and emptied first.
            var pendingQuotes = _updatedQuotes.ToList();
            _updatedQuotes.Clear();
            foreach (var quote in pendingQuotes)
            {
                quote.TryRaiseStagedPropertyChangeNotification();
            }
        }

        #endregion

        #region Event handlers

        private void OnQuoteSymbolChanged(BindableQuoteProxy quote, Ellevo.Data.SymbolEntity oldSymbol, Ellevo.Data.SymbolEntity newSymbol, bool isResolved)
        {
            // Ignored when the new symbol is null or a grouping boundary, or while sorting is off.
            if (newSymbol == null || newSymbol.IsGroupingBoundaryEntity() || !IsSortingEnabled)
                return;

            // A resolved symbol, which means the name might have changed (important to move the symbol into position),
            // so move the quote into position within the group it resides in.

            var groups = GetQuoteListGroups().ToList();
            var allQuotes = _quotes.Select(q => q.BindableQuote).ToList();
            // Matched by reference to the proxy's BindableQuote, so a distinct quote that compares
            // equal doesn't match.
            int currentIndex = allQuotes.FindIndex(bq => ReferenceEquals(bq, quote.BindableQuote));
            if (currentIndex >= 0)
            {
                // Groups are in row order and the first starts at -1, so for any index of 0 or
                // more Last finds the nearest header above the quote.
                var group = groups.Last(g => g.StartIndex < currentIndex);
                OrderSingleQuote(currentIndex, group.StartIndex, group.EndIndex);
            }
        }

        private void OnQuotePreviewPropertyChanged(object sender, PreviewPropertyChangedEventArgs e)
        {
            // Changes caused by the sorter's own reassignments pass through untouched.
            if (_sortingInProgress)
                return;
            var quote = (BindableQuoteProxy)sender;
            if (IsSortingEnabled)
            {
                // Only properties used by a current sort column are held back; other properties
                // notify normally.
                if (NotifyPropertyChangedHelpers.MatchesWithAny(e, _quoteComparer.SortColumns.Select(s => s.QuoteProperty).ToArray()))
                {
                    // This will prevent the control from updating while sorting is on
                    e.SuppressNotification = true;

                    if (!_updatedQuotes.Contains(quote))
                    {
                        _updatedQuotes.Add(quote);
                    }

                    // Start a sorting timer unless already started.
                    if (_sortingTimer == null)
                        StartSortingTimer(SortingInterval);
                }
            }
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the timer is released; subscriptions made in AttachQuote remain until
                // DetachQuote is called.
                StopSortingTimer();
            }
        }
    }

    /// <summary>
    /// Describes a group by its header row index (-1 for rows before the first header) and its last
    /// row index; value equality on the name and both indices lets it key the dictionary and set
    /// used while sorting.
    /// </summary>
    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    public readonly struct QuoteGroupInfo : IEquatable<QuoteGroupInfo>
    {
        public string Name { get; }

        public int StartIndex { get; }

        public int EndIndex { get; }

        public QuoteGroupInfo(string name, int startIndex, int endIndex)
        {
            Name = name;
            StartIndex = startIndex;
            EndIndex = endIndex;
        }

        /// <summary>
        /// Excludes the header row: a header at 3 ending at 6 gives 3 quotes, while the leading
        /// group (-1,4) gives 5 rows.
        /// </summary>
        public int Count => EndIndex - StartIndex;

        public string DebuggerDisplay => $@"'{Name}' [{StartIndex},{EndIndex}]";

        #region Equality and hash code members

        public bool Equals(QuoteGroupInfo other)
        {
            return string.Equals(Name, other.Name) && StartIndex == other.StartIndex && EndIndex == other.EndIndex;
        }

        public override bool Equals(object obj)
        {
            if (obj is QuoteGroupInfo other)
            {
                return Equals(other);
            }
            return false;
        }

        public static bool operator ==(QuoteGroupInfo left, QuoteGroupInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(QuoteGroupInfo left, QuoteGroupInfo right)
        {
            return !left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Combines the same three fields that Equals compares, so equal values hash alike.
            return HashCodeUtils.Combine(Name, StartIndex, EndIndex);
        }

        #endregion
    }
}
