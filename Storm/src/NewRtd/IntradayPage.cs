/*
 * Keeps a live list of intraday bars for one symbol over a date-time range. The constructor starts
 * an asynchronous date-range query, and callers await the page itself until the first download
 * finishes. After loading, the page stores the bar count and the time of the record at index 0 as
 * its offset. Later collection changes are passed on as update notifications with index and time
 * bounds. Values are read back by scanning the live collection between two times.
 */
#region using Directives

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.DataSource;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

#endregion

namespace Storm.NewRtd
{
	/// <summary>
	/// Represents a snapshot of a list of intraday bars from a rtd -> storm connection.
	/// </summary>
	internal sealed class IntradayPage : IntradayPageBase
	{
		/// <summary>
		/// InitAsync completes this with true once the first download is done, or with the
		/// exception that stopped loading; GetAwaiter exposes it.
		/// </summary>
		private readonly TaskCompletionSource<bool> _completionSource = new TaskCompletionSource<bool>();
		private ILiveCollectionQueryResult<FieldValues> _liveCollection;

		#region Public Properties ================================================

		public DateTime? StartDate
		{
			get;
			private set;
		}

		public DateTime? EndDate
		{
			get;
			private set;
		}

		public OffsetKey Offset
		{
			get;
			private set;
		}

		public override DateTime? ReferenceDate => Offset.ReferenceDate;
		public int Count { get; }
		public int ConsumerCount { get; }

		#endregion

		#region Public Constructors ==============================================

		public IntradayPage(string symbol, int compression, ISOParams isoParams, MissingBarOptions missingBarOptions,
			DateTime startDate, DateTime endDate, IList<FieldSpec> fields, FieldSpec? keyField)
			: base(symbol, compression, isoParams, missingBarOptions, fields, keyField)
		{
			StartDate = startDate;
			EndDate = endDate;

			// InitAsync is async void, so the constructor returns before loading finishes, and
			// load errors surface only through awaiting the page.
			InitAsync();
		}

		#endregion

		#region Public Methods ===================================================

		public TaskAwaiter GetAwaiter()
		{
			// The cast to Task drops the bool result, so awaiting the page yields no value.
			return ((Task)_completionSource.Task).GetAwaiter();
		}

		public override string ToString()
		{
			return base.ToString() + " [" + (StartDate?.ToString() ?? "<null>") + " - " + (EndDate?.ToString() ?? "<null>") + "]";
		}

		#endregion

		#region Protected Methods ================================================

		protected override void DisposeState()
		{
			if (_liveCollection != null)
			{
				((INotifyCollectionChanged)_liveCollection).CollectionChanged -= OnCollectionChanged;
				((IDisposable)_liveCollection).Dispose();
			}

			if (TraceSwitches.RtdIn.TraceInfo)
			{
				TraceExt.TraceInfo(nameof(IntradayPage), string.Format("{0} disposed.", this));
			}
		}

		#endregion

		#region Private/Internal Members =========================================

		private async void InitAsync()
		{
			try
			{
				_liveCollection = await MakeDateRangeRequest();
				// Waits for the initial data, so the count read below reflects the downloaded
				// bars.
				await (IDownloadStatus)_liveCollection;

				var records = _liveCollection as IReadOnlyList<FieldValues>;
				var count = records.Count;
				// With zero records the offset falls back to StartDate.
				var tpStart = (count > 0) ? records[0].Time : StartDate;
				Offset = new OffsetKey(count, tpStart);

				_completionSource.SetResult(true);

				// Handles disposal that happened while loading, when DisposeState may have found
				// no collection to release; the handler is attached only if the page is still
				// live.
				if (IsDisposed)
				{
					((IDisposable)_liveCollection).Dispose();
				}
				else
				{
					_liveCollection.CollectionChanged += OnCollectionChanged;
				}
			}
			catch (Exception ex)
			{
				_completionSource.SetException(ex);
			}
		}

		private async ValueTask<ILiveCollectionQueryResult<FieldValues>> MakeDateRangeRequest()
		{
			var con = await DataSourceManager.Instance.GetConnection();
			// Requires both dates to have values; the constructor always sets them. Each date is
			// split into date and time-of-day query fields.
			var startDate = (Date)(StartDate.Value);
			var stopDate = (Date)(EndDate.Value);

			var startTime = TimeOfDay.From(StartDate.Value);
			var endTime = TimeOfDay.From(EndDate.Value);

			var query = QueryGenerators.AdviseIntraday(con.IpcConnection)
				.Where(x => x.PriceSymbol == Symbol
					&& x.ChartStartDate == startDate
					&& x.ChartStopDate == stopDate
					&& x.ChartStartTime == startTime
					&& x.ChartStopTime == endTime
					&& x.IntradayBarInterval == Compression);

			// The result is kept ordered by the key field, using RecordTimeComparer.
			return ApplyDataFill(query, MissingBarOptions)
				.WhereIsoParams(ISOParams)
				.WhereQueryVersion(3)
				.SelectOrderedByKey(QueryFields, KeyFid, RecordTimeComparer);
		}

		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Updates that arrive after disposal are dropped.
			if (IsDisposed)
			{
				if (TraceSwitches.RtdIn.TraceVerbose)
				{
					Trace.TraceInformation("{0} {1} disposed, ignoring updates.", nameof(IntradayPage), this);
				}
				return;
			}
			 
			var count = ((ICollection)sender).Count;
			// These defaults cover the whole collection and the page's own dates; they are
			// reported for actions other than Add and Replace.
			int startIndex = 0, endIndex = count - 1;
			DateTime tpStart = StartDate ?? default, tpEnd = EndDate ?? default;

			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
				case NotifyCollectionChangedAction.Replace:
				{
					if (e.NewItems.Count > 0)
					{
						var firstRecord = (FieldValues)e.NewItems[0];
						var lastRecord = (FieldValues)e.NewItems[e.NewItems.Count - 1];
						// For example, new items timed 10:05 then 10:00 give tpStart 10:00 and
						// tpEnd 10:05. Items without a time keep the page dates. With
						// NewStartingIndex 3 and two items, the range is 3 to 4.
						tpStart = lastRecord.Time ?? tpStart;
						tpEnd = firstRecord.Time ?? tpEnd;
						startIndex = e.NewStartingIndex;
						endIndex = startIndex + e.NewItems.Count - 1;
					}
				}
				break;
			}

			// Notifies unless the collection is empty and one of the page dates is missing.
			if (count > 0 || (StartDate.HasValue && EndDate.HasValue))
			{
				NotifyUpdated(startIndex, endIndex, tpStart, tpEnd);
			}
		}

		/// <summary>
		/// Runs lazily and reads the live collection as it is enumerated. The ascending branch
		/// walks from the last index down to 0, and the other branch walks up from 0. Each one
		/// skips records earlier than from, then yields until it reaches a time later than to.
		/// </summary>
		private IEnumerable<FieldValues> FetchRecordsAsync(DateTime from, DateTime to, bool ascending = true)
		{
			var collection = (IReadOnlyList<FieldValues>)_liveCollection;
			int i;

			if (ascending)
			{
				// Find the first tp >= from
				for (i = collection.Count - 1; i >= 0 && collection[i].Time.Value < from; --i) ;

				// Find tp <= to, return current field value(s)
				for (; i >= 0 && collection[i].Time.Value <= to; --i)
				{
					yield return collection[i];
				}
			}
			else
			{
				// Find the first tp >= from
				for (i = 0; i < collection.Count && collection[i].Time.Value < from; ++i) ;

				// Find the first table point > to, return current field value(s)
				for (; i < collection.Count && collection[i].Time.Value <= to; ++i)
				{
					yield return collection[i];
				}
			}
		}

		public IEnumerable<(DateTime tp, object value)> FetchValuesBetweenAsync(string field, DateTime from, DateTime to)
		{
			var readField = FieldReaders[field];

			foreach (var item in FetchRecordsAsync(from, to))
			{
				// Copied to a local because readField takes its record by ref, and a foreach
				// variable cannot be passed by ref.
				var record = item;
				yield return (record.Time.Value, readField(ref record));
			}
		}
		#endregion
	}
}
