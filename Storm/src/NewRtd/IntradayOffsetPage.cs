/*
 * Serves intraday bar records for one symbol by offset. Offset 0 is the newest record, and higher
 * offsets walk back in time across a list of live query segments, each holding its records newest
 * first. Lookups by offset or by date scan the segments in order. A request past the loaded range
 * records a pending highest offset or earliest date and starts a background load, which keeps
 * querying older active days until those requirements are met or data runs out. Listener
 * subscriptions combine their requirements, which then start loading, trim unneeded old segments,
 * or dispose the page when nothing is needed. Changes inside a segment are turned into global
 * offset ranges and passed to NotifyUpdated.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SystemMath = System.Math;

namespace Storm.NewRtd
{
  /// <summary>
  /// Handles intraday data keyed by offset records.
  /// We don't know the newest batch of data is present at the time of instantiation, so we optimistically
  /// assume it isnt's present yet, we then adjust our assumptions when we know the newest batch is actually
  /// present.
  /// </summary>
  internal sealed class IntradayOffsetPage: IntradayPageBase, IOffsetIntradayDataProvider
  {
    /// <summary>
    /// Default cap on segments before the loader drops the oldest ones and re-queries their range
    /// as one segment.
    /// </summary>
    public const int DefaultSegmentsCountLimit = 100;
    private const int DefaultRecordsAmount = 0;
    /// <summary>
    /// Start time of day passed to every query, so each segment begins at midnight of its start
    /// date.
    /// </summary>
    private static readonly TimeOfDay __startOfDay = new TimeOfDay(0L);
    /// <summary>
    /// Maximum number of live segments kept; when the list is full, the loader removes enough of
    /// the oldest segments to add one more.
    /// </summary>
    private readonly int _segmentsCountLimit;
    private readonly HashSet<IIntradaySeriesListener> _listeners = new HashSet<IIntradaySeriesListener>();
    /// <summary>
    /// Index 0 is the first segment loaded back from the reference date, and each later load
    /// appends an older one; global offsets run through the segments in this order.
    /// </summary>
    private readonly List<LiveDataSegment> _liveCollections;
    /// <summary>
    /// Current or last background load. It starts completed so the first request begins a load, and
    /// callers await it to wait for more data.
    /// </summary>
    private Task _loadingData = Task.CompletedTask;
    /// <summary>
    /// Length of one bar as a fraction of a day, used to estimate how far back a load must reach;
    /// compression 60 gives 1/24 ≈ 0.0417.
    /// </summary>
    private readonly double _recordsDailyFrequency;
    /// <summary>
    /// Set when querying finds no more data or fails; it is only ever set to true, so once set no
    /// further loads start.
    /// </summary>
    private bool _reachedEndOfData;
    /// <summary>
    /// Highest offset a caller needs. The loader loops while Count does not exceed it, and resets
    /// it to -1 when done.
    /// </summary>
    private int _highestRequestedOffset;
    /// <summary>
    /// Earliest date a caller needs, or null for none. The loader compares against it with a lifted
    /// comparison, which is false for null, so then only the offset condition drives loading.
    /// </summary>
    private DateTime? _earliestRequestedDate;

    public IntradayOffsetPage(string symbol, int compression, ISOParams isoParams, IList<FieldSpec> fields, FieldSpec? keyField, DateTime? referenceDate, MissingBarOptions missingBarOptions, int pageCountLimit = DefaultSegmentsCountLimit)
      : base(symbol, compression, isoParams, missingBarOptions, fields, keyField)
    {
      // Rejects segment limits outside the bounds 1 and 201.
      ExceptionHelpers.ThrowIfOutOfRange(pageCountLimit, nameof(pageCountLimit), 1, 201);
      ReferenceDate = referenceDate;
      _liveCollections = new List<LiveDataSegment>();
      // For example, compression 5 gives 5/1440 ≈ 0.00347 days per bar.
      _recordsDailyFrequency = TimeSpan.FromMinutes(Compression).TotalDays;
      _segmentsCountLimit = pageCountLimit;
    }

    /// <summary>
    /// Specifies the latest date where we expect data. Usually it is the date when data was retrieved.
    /// </summary>
    public override DateTime? ReferenceDate { get; }

    public bool HasDataFor(string field, DateTimeRange dateRange)
    {
      // Data counts as present only when the field is known and the oldest loaded record is at or
      // before the range start; with nothing loaded the answer is false.
      if (Fields.Contains(field)
          && TryGetOldestDate(out var date)
          && date <= dateRange.From)
      {
        // The reference date - usually the current date unless set manually - limits how far ahead we report having data.
        return ReferenceDate != null ? dateRange.To <= ReferenceDate.Value : true;
      }

      return false;
    }
    /// <summary>
    /// Starts the scan from the last segment, which holds the oldest data.
    /// </summary>
    private bool TryGetOldestDate(out DateTime date) => TryGetOldestDate(_liveCollections.Count - 1, out date);
    /// <summary>
    /// Walks from the given segment toward newer ones and returns the last record of the first
    /// non-empty segment it meets, which is the oldest loaded record at or before that segment.
    /// Empty segments are skipped, and the result is false only when all of them are empty.
    /// </summary>
    private bool TryGetOldestDate(int listIndex, out DateTime date)
    {
      for (int i = listIndex; i >= 0; --i)
      {
        var live = _liveCollections[i].LiveData;
        if (live.Count > 0)
        {
          date = live[^1].Time!.Value;
          return true;
        }
      }

      date = default;
      return false;
    }

    /// <summary>
    /// True only when every pair is covered; an empty list gives true.
    /// </summary>
    public bool HasDataFor(IReadOnlyList<(string field, DateTimeRange dateRange)> dates)
    {
      foreach (var (field, dateRange) in dates)
      {
        if (!HasDataFor(field, dateRange))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Total records across all segments, which is also one past the highest valid offset. It is
    /// recomputed on each call because live segments can grow or shrink.
    /// </summary>
    public int Count
    {
      get
      {
        var count = 0;
        for (int i = 0; i < _liveCollections.Count; i++)
        {
          count += _liveCollections[i].LiveData.Count;
        }

        return count;
      }
    }

    /// <summary>
    /// Exact-date lookup that scans segments from the newest. A segment whose last (oldest) record
    /// is still after the date is skipped, and the first one that may contain the date is
    /// binary-searched. A miss there, or an unknown field, ends the search with false instead of
    /// trying older segments.
    /// </summary>
    public bool TryGetFieldValue(DateTime date, string field, out object? result)
    {
      for (int i = 0; i < _liveCollections.Count; i++)
      {
        var liveData = _liveCollections[i].LiveData;

        if (liveData.Count > 0)
        {
          var newest = liveData[^1];
          if (newest.Time!.Value > date)
          {
            continue;
          }

          var index = liveData.BinarySearch(date, rec => rec.Time!.Value, false);

          if (index < 0 || !FieldReaders.TryGetValue(field, out var read))
          {
            break;
          }

          var values = liveData[index];

          result = read(ref values);
          return true;
        }
      }

      result = null;
      return false;
    }

    /// <summary>
    /// Reads only records already loaded and never starts a load.
    /// </summary>
    public bool TryGetKeyValue(int offset, out Optional<DateTime> keyValue)
    {
      if (TryGet(offset, out var result) && result.Time is { } time)
      {
        keyValue = time;
        return true;
      }

      keyValue = default;
      return false;
    }

    /// <summary>
    /// May start loading up to offset + recordsNeeded and waits for that load when those records
    /// are not present yet; the key returned is the record time.
    /// </summary>
    public async ValueTask<Optional<DateTime>> GetKeyValueAsync(int offset, int recordsNeeded = DefaultRecordsAmount)
    {
      var (live, hasValue) = await GetAsync(offset, recordsNeeded);

      return hasValue ? live.Time.AsOptional() : EmptyOptional<DateTime>.Instance;
    }

    /// <summary>
    /// An unknown field is reported only when a record exists at the offset; otherwise the empty
    /// result is returned whatever the field.
    /// </summary>
    public async ValueTask<Optional<object>> GetFieldValueAsync(int offset, string field, int recordsNeeded = DefaultRecordsAmount)
    {
      var (live, hasValue) = await GetAsync(offset, recordsNeeded);

      if (hasValue)
      {
        if (FieldReaders.TryGetValue(field, out var read))
        {
          return read(ref live);
        }

        ExceptionHelpers.ThrowArgument("Unknown field: " + (field ?? "<null>"));
      }

      return EmptyOptional<object>.Instance;
    }

    /// <summary>
    /// Projects the offset range onto record times, loading more data if needed.
    /// </summary>
    public async IAsyncEnumerable<DateTime> FetchDatesBetweenAsync(int offsetFrom, int offsetTo)
    {
      await using var enumerator = FetchRecordsBetweenAsync(offsetFrom, offsetTo).GetAsyncEnumerator();
      while (await enumerator.MoveNextAsync())
      {
        var rec = enumerator.Current;
        yield return rec.Time!.Value;
      }
    }
    /// <summary>
    /// A field with no reader falls back to the record time as its value.
    /// </summary>
    public async IAsyncEnumerable<(DateTime date, object value)> FetchValuesBetweenAsync(string field, int offsetFrom, int offsetTo)
    {
      if (FieldReaders.TryGetValue(field, out var read))
      {
        await using var enumerator = FetchRecordsBetweenAsync(offsetFrom, offsetTo).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
          var rec = enumerator.Current;
          yield return (rec.Time!.Value, read(ref rec));
        }
      }
      else
      {
        await using var enumerator = FetchRecordsBetweenAsync(offsetFrom, offsetTo).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
          var rec = enumerator.Current;
          yield return (rec.Time!.Value, rec.Time!.Value);
        }
      }
    }

    /// <summary>
    /// The key field yields the record time as its value; any other field is read through
    /// FieldReaders' indexer, so that field must have a reader.
    /// </summary>
    public IEnumerable<(DateTime date, object value)> FetchValuesBetweenDates(string field, DateTime from, DateTime to, bool ascending = true)
    {
      if (FieldResolver.IsUniversalKeyName(field))
      {
        using var enumerator = FetchRecordsBetweenDates(from, to, ascending).GetEnumerator();
        while (enumerator.MoveNext())
        {
          var rec = enumerator.Current;
          yield return (rec.Time!.Value, rec.Time!.Value);
        }
      }
      else
      {
        var read = FieldReaders[field];

        using var enumerator = FetchRecordsBetweenDates(from, to, ascending).GetEnumerator();
        while (enumerator.MoveNext())
        {
          var rec = enumerator.Current;
          yield return (rec.Time!.Value, read(ref rec));
        }
      }
    }

    /// <summary>
    /// Returns the first record's time, which in this ordering is the segment's newest; the
    /// ascending search uses it to skip segments lying wholly before the start.
    /// </summary>
    private static bool TryGetEarliestDate(LiveDataSegment liveDataSegment, out DateTime? result)
    {
      var live = liveDataSegment.LiveData;

      if (live.Count > 0)
      {
        result = live[0].Time; // records are in the reversed order
        return true;
      }

      result = null;
      return false;
    }

    /// <summary>
    /// Returns the last record's time, the oldest in the list.
    /// </summary>
    private static bool TryGetOldestDate(IReadOnlyList<FieldValues> values, out DateTime? result)
    {
      if (values.Count > 0)
      {
        result = values[^1].Time; // records are in the reversed order
        return true;
      }

      result = null;
      return false;
    }

    /// <summary>
    /// Yields loaded records whose times lie in [from, to], oldest first when ascending and newest
    /// first otherwise; it never starts a load.
    /// </summary>
    private IEnumerable<FieldValues> FetchRecordsBetweenDates(DateTime from, DateTime to, bool ascending = true)
    {
      int listIndex;
      int inCollectionIndex;
      // The ascending search walks from the oldest segment toward newer ones while a segment's
      // newest record is still before from; the walk also stops at an empty segment.
      if (ascending)
      {
        // We first need to find a collection where the range should start.
        // Listening here for rollover is not an issue, because on rollover the collection is cleared anyway.
        for (listIndex = _liveCollections.Count - 1; listIndex >= 0 && TryGetEarliestDate(_liveCollections[listIndex], out var tmp) && tmp < from; --listIndex)
        { }

        // Every segment lies before from, so nothing is in range.
        if (listIndex < 0)
        {
          yield break;
        }

        // Position of from in the chosen segment. A miss gives the complement of the insertion
        // point, clamped so it cannot point past the last record.
        inCollectionIndex = _liveCollections[listIndex].LiveData.BinarySearch(from, r => r.Time!.Value, false);
        if (inCollectionIndex < 0)
        {
          inCollectionIndex = SystemMath.Min(~inCollectionIndex, _liveCollections[listIndex].LiveData.Count - 1);
        }

        var first = true;

        // Lower indexes mean newer records, both within and across segments. Yielding in a segment
        // stops at the first record after to, and each remaining newer segment is still scanned
        // from its oldest record.
        do
        {
          var currentList = _liveCollections[listIndex].LiveData;
          --listIndex;
          // Only the starting segment begins at the searched position; every newer segment starts
          // at its end, its oldest record.
          int i = first ? inCollectionIndex : currentList.Count - 1;
          for (; i >= 0 && currentList[i].Time!.Value <= to; --i)
          {
            yield return currentList[i];
          }

          first = false;
        } while (listIndex >= 0);
      }
      else
      {
        // Descending case: segments are skipped from the newest while their oldest record is after
        // to. Here inCollectionIndex holds the segment index and listIndex the record index.
        for (inCollectionIndex = 0; inCollectionIndex < _liveCollections.Count && TryGetOldestDate(_liveCollections[inCollectionIndex].LiveData, out var tmp) && tmp > to; ++inCollectionIndex)
        { }

        if (inCollectionIndex >= _liveCollections.Count)
        {
          yield break;
        }

        // Starts at to, or at its insertion point when to is not an exact match.
        listIndex = _liveCollections[inCollectionIndex].LiveData.BinarySearch(to, r => r.Time!.Value, false);
        if (listIndex < 0)
        {
          listIndex = ~listIndex;
        }

        // Yields toward older records until one falls before from, then continues with the next
        // older segment from its first record.
        do
        {
          var currentList = _liveCollections[inCollectionIndex].LiveData;
          for (; listIndex < currentList.Count && currentList[listIndex].Time!.Value >= from; ++listIndex)
          {
            yield return currentList[listIndex];
          }

          ++inCollectionIndex;
          listIndex = 0;
        } while (inCollectionIndex < _liveCollections.Count);
      }
    }

    /// <summary>
    /// Yields offsets offsetFrom..offsetTo inclusive in two passes. The first pass serves whatever
    /// was loaded at call time; the second, after waiting for any load this call started, serves
    /// records that have since become available. Ranges past the end of data are cut short.
    /// </summary>
    private async IAsyncEnumerable<FieldValues> FetchRecordsBetweenAsync(int offsetFrom, int offsetTo)
    {
      // Requested is the Count seen at call time; loading starts if offsetTo is not yet covered.
      var available = StartLoadingIfNotReady(offsetTo).Requested;
      var offset = offsetFrom;
      // For example, with 50 records loaded and offsets 40..60 requested, end is 50, so this pass
      // yields offsets 40..49.
      var end = SystemMath.Min(available, offsetTo + 1);
      var listIndex = -1;
      int inCollectionIndex;
      IReadOnlyList<FieldValues> segment;

      if (offset < end)
      {
        (listIndex, inCollectionIndex) = Locate(offset);
        segment = _liveCollections[listIndex].LiveData;

        while (offset < end && segment.Count > inCollectionIndex)
        {
          yield return segment[inCollectionIndex];

          ++offset;
          // Moves to the next segment when the current one is exhausted; at the last segment it
          // stays put, and the loop ends on the Count check.
          if (++inCollectionIndex == segment.Count && listIndex + 1 < _liveCollections.Count)
          {
            segment = _liveCollections[++listIndex].LiveData;
            inCollectionIndex = 0;
          }
        }
      }

      // All requested offsets came from loaded data, so there is no need to wait.
      if (offset > offsetTo)
      {
        yield break;
      }

      if (_loadingData != null)
      {
        await _loadingData;
      }

      // If the first pass used up everything loaded, the new records begin in the next segment;
      // otherwise the start offset is located again in the grown list.
      if (listIndex >= 0)
      {
        ++listIndex;
        inCollectionIndex = 0;
      }
      else
      {
        (listIndex, inCollectionIndex) = Locate(offset);
      }

      if (listIndex < 0 || listIndex >= _liveCollections.Count)
      {
        yield break;
      }

      segment = _liveCollections[listIndex].LiveData;
      // Skips empty segments appended by the load.
      while (segment.Count <= 0)
      {
        if (++listIndex >= _liveCollections.Count)
        {
          yield break;
        }

        segment = _liveCollections[listIndex].LiveData;
      }

      // Recomputed from the grown Count so that only records that now exist are yielded.
      end = SystemMath.Min(Count, offsetTo + 1);

      while (offset < end)
      {
        yield return segment[inCollectionIndex];

        // At the end of a segment, jumps to the next non-empty one; running out of segments ends
        // the sequence.
        if (++inCollectionIndex == segment.Count)
        {
          do
          {
            if (++listIndex >= _liveCollections.Count)
            {
              yield break;
            }

            segment = _liveCollections[listIndex].LiveData;
          } while (segment.Count <= 0);

          inCollectionIndex = 0;
        }

        ++offset;
      }
    }

    /// <summary>
    /// Maps a global offset to a segment and an index within it by subtracting segment sizes. With
    /// sizes [3, 5], offset 4 maps to (1, 1); an offset at or beyond Count gives (-1, -1).
    /// </summary>
    private (int listIndex, int inCollectionIndex) Locate(int offset)
    {
      for (int i = 0; i < _liveCollections.Count; i++)
      {
        var segment = _liveCollections[i].LiveData;
        if (segment.Count > offset)
        {
          return (i, offset);
        }

        offset -= segment.Count;
      }

      return (-1, -1);
    }

    /// <summary>
    /// Returns true if records returned from the specified offset to the offset + additionalRecordsInAdvance are valid.
    /// </summary>
    private async ValueTask<(FieldValues Live, bool HasValue)> GetAsync(int offset, int additionalRecordsInAdvance)
    {
      // Passes the pending earliest date, so a date requirement already registered still counts
      // toward readiness.
      var (isReady, _) = StartLoadingIfNotReady(offset + additionalRecordsInAdvance, _earliestRequestedDate);

      if (!isReady)
      {
        await _loadingData!;
      }

      // Even after the wait the offset can be missing if data ended first, which gives (default,
      // false).
      return TryGet(offset, out var result) ? (result, true) : (default, false);
    }

    [DebuggerStepThrough]
    [Conditional("DEBUG")]
    private void Info(string msg)
    {
    }

    /// <summary>
    /// Checks whether offsets up to requiredOffset and records back to earliestDate are loaded. If
    /// not, and data has not ended, it stores the larger offset and earlier date as pending
    /// requirements and starts a load only when none is running; a running load picks up the new
    /// values in its loop condition. It returns readiness and the Count seen before loading.
    /// </summary>
    private (bool IsReady, int Requested) StartLoadingIfNotReady(int requiredOffset, DateTime? earliestDate = null)
    {
      var reqest = Count;

      // For example, with Count 50, requiredOffset 50 is not ready, since only offsets 0..49
      // exist.
      if (!_reachedEndOfData && (reqest <= requiredOffset || (earliestDate != null && (!TryGetOldestDate(out var tmp) || tmp > earliestDate))))
      {
        _highestRequestedOffset = SystemMath.Max(requiredOffset, _highestRequestedOffset);
        _earliestRequestedDate = MathEx.Min(earliestDate, _earliestRequestedDate);

        // Refresh the loading task if it is no longer running.
        if (_loadingData!.IsCompleted)
        {
          _loadingData = LoadAdditionalRecordsAsync();
        }

        return (false, reqest);
      }
      else
      {
        return (true, reqest);
      }
    }

    /// <summary>
    /// Appends one older segment per query until the pending offset and date requirements are met.
    /// End of data is recorded when the fetcher runs out of days, a listed query error occurs, the
    /// status is not Ok, or ten queries in a row return nothing.
    /// </summary>
    private async Task LoadAdditionalRecordsAsync()
    {
      if (_reachedEndOfData)
      {
        return;
      }

      // Starting at MaxValue means that, with a date requirement set, at least one query runs.
      var earliestDate = DateTime.MaxValue;

      // Continue one day before the oldest loaded record, or start from the reference date when nothing is loaded.
      var requestStopDate = TryGetOldestDate(out var oldestRequest) ? oldestRequest.AddDays(-1) : ReferenceDate;

      var activeDaysFetcher = new ActiveDaysFetcher(Symbol, (Date?)requestStopDate, 10); // 10 days look back to find next active date that contains data

      // Marks end of data and clears the pending requirements, so no later check keeps asking for
      // them.
      void SetReachedEodAndReset(bool eod)
      {
        _reachedEndOfData = eod;
        _earliestRequestedDate = null;
        _highestRequestedOffset = -1;
      }

      // Advances the active-day fetcher to the first day at or before stopDate; returns false when
      // it has no more days.
      async ValueTask<bool> MoveNextActiveBefore(DateTime stopDate)
      {
        do
        {
          if (!await activeDaysFetcher.MoveNextAsync())
          {
            return false;
          }
        }
        while (activeDaysFetcher.Current > stopDate);

        return true;
      }

      try
      {
        int emptyRequests = 0;
        var currentCount = Count;
        // Other callers can raise the requirements while this loop runs, and each iteration sees
        // their current values.
        while (!_reachedEndOfData && (currentCount <= _highestRequestedOffset || earliestDate > _earliestRequestedDate))
        {
          // Estimates the span still missing. For example, highest offset 299 with nothing loaded
          // and compression 5 gives 300 records; 300 × 5/1440 ≈ 1.04, rounded up to 2 days.
          var remainingRecords = _highestRequestedOffset - currentCount + 1;
          var days = (int)SystemMath.Ceiling(_recordsDailyFrequency * remainingRecords);

          // Falls back to the current UTC time when there is no stop date.
          if (!await MoveNextActiveBefore((requestStopDate ?? DateTime.UtcNow).AddDays(-days)))
          {
            SetReachedEodAndReset(eod: true);
            break;
          }

          // The new query starts at the active day found and stops at the current requestStopDate.
          var requestStartDate = activeDaysFetcher.Current.Date;

          // Number of segments to drop so that adding one stays within the limit; with limit 100
          // and 100 segments this is 1, and zero or less means nothing is dropped.
          var segmentsToRemove = _liveCollections.Count - _segmentsCountLimit + 1;
          // Disposes the oldest segments, counting back from the end of the list.
          for (int i = 1; i <= segmentsToRemove; ++i)
          {
            _liveCollections[^i].Dispose();
          }

          if (segmentsToRemove > 0)
          {
            // The next request stops where the oldest removed segment stopped
            var listIndex = _liveCollections.Count - segmentsToRemove;
            // The new query stops where this segment stopped, so the single new segment spans the
            // range of every removed segment plus the new days.
            requestStopDate = _liveCollections[listIndex].StopDateTime;
            _liveCollections.RemoveRange(listIndex, segmentsToRemove);
          }

          ILiveCollectionQueryResult<FieldValues> query;
          try
          {
            // The listed query errors end loading instead of propagating; other exceptions reach
            // whoever awaits the load.
            query = await LoadIntradayDataAsync((Date)requestStartDate, __startOfDay, requestStopDate);
          }
          catch (Exception e) when (e is SynchronizationStatusErrorException || e is DownloadStatusErrorException || e is AsyncQueryException)
          {
            SetReachedEodAndReset(eod: true);
            break;
          }

          // Disposes the unusable result before ending, since it is never added to the list.
          if (query.DownloadStatus != DownloadStatus.Ok)
          {
            query.Dispose();
            SetReachedEodAndReset(eod: true);
            break;
          }

          var live = query;
          // Subscribed so that later changes to this live result are reported as global offset
          // updates.
          query.CollectionChanged += OnCollectionChanged;
          _liveCollections.Add(new LiveDataSegment(query, requestStopDate));

          //This is next range end time
          requestStopDate = requestStartDate.AddMinutes(-Compression);

          // Any non-empty result resets the run of empty queries.
          if (live.Count > 0)
          {
            emptyRequests = 0;
          }
          else if (++emptyRequests >= 10/* Try at max 10 dates if nothing found at all*/)
          {
            SetReachedEodAndReset(eod: true);
            break;
          }

          // Refreshes the values the loop condition checks.
          currentCount = Count;
          if (TryGetOldestDate(out var loadedOldest))
          {
            earliestDate = loadedOldest;
          }
        }

        // Reached on every exit from the loop, so the offset requirement starts fresh for the next
        // request.
        _highestRequestedOffset = -1;
      }
      finally
      {
        // Runs in finally, so the fetcher is released even when an exception escapes the loop.
        if (activeDaysFetcher != null)
        {
          await activeDaysFetcher.DisposeAsync();
        }
      }
    }

    /// <summary>
    /// Turns a change in one segment into a global offset range and time bounds for NotifyUpdated.
    /// It first sums the sizes of the segments before the sender, giving the sender's first global
    /// offset, and the sizes of all segments, giving the total.
    /// </summary>
    private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      var collection = (IReadOnlyList<FieldValues>)sender;

      int listIndex = -1;
      int firstIndexInAllElements = 0;
      int lastIndexInAllElements = 0;
      for (int i = 0; i < _liveCollections.Count; i++)
      {
        var c = _liveCollections[i].LiveData;
        if (ReferenceEquals(sender, c))
        {
          listIndex = i;
        }
        else if (listIndex < 0)
        {
          firstIndexInAllElements += c.Count;
        }

        lastIndexInAllElements += c.Count;
      }

      // The sender is not in the list, for example a segment that has already been removed.
      if (listIndex < 0)
      {
        //not our sender
        return;
      }

      int index;
      int count;
      DateTime min;
      DateTime max;

      // A reset reports the span from the sender's first offset through the total. Nothing is
      // reported when no segment after the sender holds data.
      if (e.Action == NotifyCollectionChangedAction.Reset)
      {
        index = firstIndexInAllElements;
        count = lastIndexInAllElements;

        int lastNonEmptyListIndex = -1;
        for (var i = _liveCollections.Count - 1; i > listIndex; --i)
        {
          if (_liveCollections[i].LiveData.Count > 0)
          {
            lastNonEmptyListIndex = i;
            break;
          }
        }

        if (lastNonEmptyListIndex < 0)
        {
          return;
        }

        var lastNonEmptyList = _liveCollections[lastNonEmptyListIndex].LiveData;
        var firstFilledListIndex = listIndex;
        // An emptied sender is unsubscribed, disposed and removed, and the time bound then comes
        // from the next segment with data, if there is one.
        if (collection.Count > 0)
        {
          min = collection[0].Time!.Value;
        }
        else
        {
          _liveCollections[listIndex].LiveData.CollectionChanged -= OnCollectionChanged;
          _liveCollections[listIndex].Dispose();
          _liveCollections.RemoveAt(listIndex);
          for (; firstFilledListIndex < _liveCollections.Count && _liveCollections[firstFilledListIndex].LiveData.Count <= 0; ++firstFilledListIndex)
          {
          }
          if (firstFilledListIndex < _liveCollections.Count)
          {
            min = _liveCollections[firstFilledListIndex].LiveData[0].Time!.Value;
          }
          else
          {
            return;
          }
        }
        // Time of the last record in the last non-empty segment.
        max = lastNonEmptyList[lastNonEmptyList.Count - 1].Time!.Value;
      }
      else if (e.Action == NotifyCollectionChangedAction.Replace)
      {
        // Replacement of one record: index and count are both its global offset, and both time
        // bounds are its time.
        var rec = (FieldValues)e.NewItems[0];

        index = firstIndexInAllElements + e.NewStartingIndex;
        count = index;

        min = rec.Time!.Value;
        max = min;
      }
      else
      {
        // Other actions report from the first changed record's global offset through the total,
        // bounded by that record's time and the last record of the last segment.
        var c = _liveCollections[_liveCollections.Count - 1].LiveData;
        var firstIdx = e.Action == NotifyCollectionChangedAction.Reset ? 0 : e.NewStartingIndex; //We get reset for rollover event
        var rec = collection[firstIdx];

        index = firstIdx + firstIndexInAllElements;

        min = rec.Time!.Value;
        count = lastIndexInAllElements;
        max = c[^1].Time!.Value;
      }

      NotifyUpdated(index, count, max, min);
    }

    /// <summary>
    /// Adds the listener for a non-negative offset, or removes it for a negative one, then
    /// recomputes the requirements. The first listener's offset and date are used directly;
    /// otherwise each listener's OffsetRequirementFor result is combined by taking the highest
    /// offset and the earliest date.
    /// </summary>
    internal void SubscribeRange(IIntradaySeriesListener listener, int offset, DateTime? date)
    {
      if (offset >= 0)
      {
        _listeners.Add(listener);
        if (_listeners.Count == 1)
        {
          EnsureRequirements(offset, date);
          return;
        }
      }
      else
      {
        _listeners.Remove(listener);
      }

      // With no listeners left, these stay at -1 and null, which makes EnsureRequirements dispose
      // the page.
      var highestOffset = -1;
      DateTime? earliestDate = null;

      if (_listeners.Count == 1)
      {
        (highestOffset, earliestDate) = _listeners.First().OffsetRequirementFor(this, date);
      }
      else
      {
        foreach (var l in _listeners)
        {
          var (hOffset, ed) = l.OffsetRequirementFor(this, date);
          highestOffset = SystemMath.Max(highestOffset, hOffset);
          earliestDate = MathEx.Min(earliestDate, ed);
        }
      }

      EnsureRequirements(highestOffset, earliestDate);
    }

    /// <summary>
    /// Disposes the page when nothing is required and starts loading when requirements are not met;
    /// when they are met, it drops the oldest segments that are no longer needed.
    /// </summary>
    private void EnsureRequirements(int highestOffset, DateTime? earliestDate)
    {
      if (highestOffset < 0 && earliestDate == null)
      {
        Dispose();
        return;
      }

      var (isReady, offset) = StartLoadingIfNotReady(highestOffset, earliestDate);

      if (isReady)
      {
        int removeFrom = -1;
        for (int i = _liveCollections.Count - 1; i >= 0; --i)
        {
          var currentSegment = _liveCollections[i].LiveData;
          int count = currentSegment.Count;
          // Stops at the segment holding highestOffset. For example, with sizes [100, 100, 100]
          // and highestOffset 150, the last segment covers offsets 200..299 and is removed, while
          // the middle one covers 100..199 and is kept.
          if (offset - count <= highestOffset)
          {
            break;
          }
          else if (earliestDate != null)
          {
            // With a date requirement, a segment is dropped only if newer segments already reach
            // back to earliestDate; the newest segment is never dropped this way.
            if (i <= 0 || !TryGetOldestDate(i - 1, out var tmp) || tmp > earliestDate) //first check if there is more data (at i - 1) to delete
            {
              break;
            }
          }

          offset -= count;
          removeFrom = i;

          currentSegment.CollectionChanged -= OnCollectionChanged;
          currentSegment.Dispose();
        }

        if (removeFrom >= 0)
        {
          // Removes all dropped segments at once, from the first dropped index to the end of the
          // list.
          _liveCollections.RemoveRange(removeFrom, _liveCollections.Count - removeFrom);
        }
      }
    }

    /// <summary>
    /// Subtracts segment sizes until the offset falls inside one segment; the result is false when
    /// the offset is at or beyond Count.
    /// </summary>
    private bool TryGet(int offset, out FieldValues values)
    {
      for (int i = 0; i < _liveCollections.Count; i++)
      {
        var segment = _liveCollections[i].LiveData;

        if (offset < segment.Count)
        {
          values = segment[offset];
          return true;
        }

        offset -= segment.Count;
      }

      values = default;
      return false;
    }

    /// <summary>
    /// Builds and runs an intraday query for the symbol and bar interval, starting at dateFrom and
    /// timeFrom; with a stop date it ends at the last millisecond of that day. The awaited result
    /// is returned live, and on failure it is disposed before the exception is rethrown.
    /// </summary>
    private async ValueTask<ILiveCollectionQueryResult<FieldValues>> LoadIntradayDataAsync(Date dateFrom, TimeOfDay timeFrom, DateTime? to)
    {
      var connectionSet = await DataSourceManager.Instance.GetConnection();
      var rawQuery = QueryGenerators.AdviseIntraday(connectionSet.IpcConnection)
        .Where(x => x.PriceSymbol == Symbol && x.IntradayBarInterval == Compression
        && x.ChartStartDate == dateFrom && x.ChartStartTime == timeFrom);

      if (to.HasValue)
      {
        var stopDate = to.Value.AsDate();
        var stopTime = new TimeOfDay(23, 59, 59, 999);

        rawQuery = rawQuery.Where(x => x.ChartStopDate == stopDate && x.ChartStopTime == stopTime);
      }

      var query = ApplyDataFill(rawQuery, MissingBarOptions)
      .WhereIsoParams(ISOParams)
      .WhereQueryVersion(3)
      .SelectOrderedByKey(QueryFields, KeyFid, RecordTimeComparer);

      try
      {
        await query;
      }
      catch
      {
        query.Dispose();
        throw;
      }

      return query;
    }

    /// <summary>
    /// Unsubscribes each segment's data before disposing it, so no change event reaches a page
    /// being torn down, then clears the list.
    /// </summary>
    protected override void DisposeState()
    {
      for (var i = 0; i < _liveCollections.Count; ++i)
      {
        var collection = _liveCollections[i].LiveData;

        collection.CollectionChanged -= OnCollectionChanged;
        collection.Dispose();
      }

      _liveCollections.Clear();
    }

    /// <summary>
    /// Pairs a live query result with the stop date it was requested with; the loader reuses that
    /// date when it merges removed segments.
    /// </summary>
    private sealed class LiveDataSegment: IDisposable
    {
      private int _disposeState;

      public LiveDataSegment(ILiveCollectionQueryResult<FieldValues> liveData, DateTime? stopDateTime)
      {
        ExceptionHelpers.ThrowIfNull(liveData, nameof(liveData));

        LiveData = liveData;
        StopDateTime = stopDateTime;
      }

      public ILiveCollectionQueryResult<FieldValues> LiveData { get; }

      public DateTime? StopDateTime { get; }

      public void Dispose()
      {
        // Disposes LiveData only once, even when Dispose is called repeatedly or concurrently.
        if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
        {
          LiveData.Dispose();
        }
      }
    }

    private enum State
    {
      Ok = 0,
      Loading = 1,
      Error = 2,
      AtEndOfData = 3,
    }
  }
}
