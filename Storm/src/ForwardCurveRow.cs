/*
 * ForwardCurveRow holds one point of a forward curve, and rows order by DisplayDate.
 * ForwardCurveSubscriptionDetails tracks, for one curve key, two kinds of request: per-month field
 * subscriptions and date-field subscriptions, and exposes the curve rows and download status. The
 * Advise subclass wraps a live query, relays its list and property changes as PropertyChanged,
 * derives EffectiveDate once the download is done, and rebuilds the query on Refresh only when the
 * curve date counts periods back and the display timezone isn't the exchange's.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using Ellevo.Data;
using QuadeRex.Collections;
using System.Collections.Generic;

namespace Storm
{
    class ForwardCurveRow : IComparable
    {
        public Date? DisplayDate { get; set; }
        public double? Last { get; set; }
        public double? Close { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public long? OpenInterest { get; set; }
        public long? Volume { get; set; }
        public double? Settle { get; set; }
        public string PriceSymbol { get; set; }
        public DateTime? CurveEffectiveDate { get; set; }

        public override string ToString()
        {
            return
                $"Open: {Open} Close: {Close} High: {High} Low: {Low} Last: {Last} OpenInterest: {OpenInterest} Volume: {Volume} DisplayDate: {DisplayDate}";
        }

        /// <summary>
        /// Dated rows order by DisplayDate; undated rows sort before dated ones and equal to each
        /// other, and an argument that isn't a row gives -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is ForwardCurveRow)) return -1;
            if (!DisplayDate.HasValue) return (obj as ForwardCurveRow).DisplayDate.HasValue ? -1 : 0;
            if (!(obj as ForwardCurveRow).DisplayDate.HasValue) return 1;
            if (DisplayDate < (obj as ForwardCurveRow).DisplayDate) return -1;
            if (DisplayDate > (obj as ForwardCurveRow).DisplayDate) return 1;
            return 0;
        }
    }

    abstract class ForwardCurveSubscriptionDetails
    {
        public string Key { get; }
        private bool _disposed;
        /// <summary>
        /// Maps each request to the field and contract month it reads.
        /// </summary>
        private Dictionary<RequestID, Tuple<string, Date>> _subscribed;
        /// <summary>
        /// Requests that read a field without a month.
        /// </summary>
        private Dictionary<RequestID, string> _dateSubscriptions = new Dictionary<RequestID, string>();

        public ForwardCurveSubscriptionDetails(string key)
        {
            Key = key;
            _subscribed = new Dictionary<RequestID, Tuple<string, Date>>();
        }

        public void Add(RequestID subscription, string field, Date month)
        {
            // Indexer assignment, so adding the same request again replaces its field and month.
            _subscribed[subscription] = new Tuple<string, Date>(field, month);
        }

        public void AddDateSub(RequestID subscription, string field)
        {
            _dateSubscriptions[subscription] = field;
        }

        public void Remove(RequestID subscription)
        {
            // The per-month map is tried first and the date map only when the request wasn't found
            // there.
            if (!_subscribed.Remove(subscription)) _dateSubscriptions.Remove(subscription);
        }

        public IEnumerable<KeyValuePair<RequestID, Tuple<string, Date>>> Subscribed => _subscribed;
        public IEnumerable<KeyValuePair<RequestID, string>> DateSubscriptions => _dateSubscriptions;
        public bool HasSubscriptions => _subscribed.Count > 0 || _dateSubscriptions.Count > 0;

        public abstract IEnumerable<ForwardCurveRow> Result { get; }
        public abstract Ellevo.Connectivity.IpcClient.DownloadStatus Status { get; }

        /// <summary>
        /// Once disposed, Refresh does nothing; the maps are null then, so Add and Remove must not
        /// follow Dispose.
        /// </summary>
        public void Refresh()
        {
            if (_disposed) return;
            RefreshData();
        }

        protected abstract void RefreshData();

        public virtual void Dispose()
        {
            _subscribed = null;
            _dateSubscriptions = null;
            _disposed = true;
        }
    }

    partial class AdviseForwardCurveSubscriptionDetails : ForwardCurveSubscriptionDetails
    {
        public LiveCollectionQueryResult<KnownFields, string, ForwardCurveRow> Query { get; private set; }

        private bool _alwaysShowSettle;
        private string _symbol;
        private string _date;
        private int _type;
        private Conversions _conversions;
        private Storm.Layout.TimeZoneDisplay _timeZone;
        private AsyncServerConnection _connection;
        private string _effectiveDate;

        public event PropertyChangedEventHandler PropertyChanged;

        public AdviseForwardCurveSubscriptionDetails(AsyncServerConnection connection, string symbol, string date, int type, string key, Conversions conversions, Storm.Layout.TimeZoneDisplay timeZone, bool alwaysShowSettle)
            : base(key)
        {
            _connection = connection;
            _alwaysShowSettle = alwaysShowSettle;
            _symbol = symbol;
            _date = date;
            _type = type;
            _conversions = conversions;
            _timeZone = timeZone;
            _alwaysShowSettle = alwaysShowSettle;
            Init();
        }

        private void OnQueryListChanged(object sender, ListChangedEventArgs e)
        {
            // A null property name tells PropertyChanged listeners that every property may have
            // changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public override void Dispose()
        {
            // The base clears the subscription maps first, then the query is released.
            base.Dispose();
            Query?.Dispose();
            Query = null;
        }

        public string EffectiveDate
        {
            get => _effectiveDate;
            private set
            {
                // Raises the event only on an actual change, so repeated updates with the same
                // date stay silent.
                if (_effectiveDate != value)
                {
                    _effectiveDate = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveDate)));
                }
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Once downloaded, the first row's CurveEffectiveDate becomes EffectiveDate as text,
            // falling back to the requested date string when that row has none; the original event
            // is forwarded either way.
            if (Query.DownloadStatus == DownloadStatus.Done)
            {
                var date = Query.FirstOrDefault()?.CurveEffectiveDate;
                if (date.HasValue)
                {
                    EffectiveDate = date.ToString();
                }
                else
                {
                    EffectiveDate = _date;
                }
            }

            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// None while no query exists.
        /// </summary>
        public override DownloadStatus Status => Query?.DownloadStatus ?? DownloadStatus.None;

        protected override void RefreshData()
        {
            // We should refresh the data if the date we are using is relative to the time
            var date = CurveDateUtils.GetCurveDate(_date, _timeZone);
            // Only a curve date that counts periods back, shown in a non-exchange timezone, is
            // rebuilt; any other date keeps the existing query.
            if (date.Item2 == CurveDateUtils.CurveDateType.PeriodsBack
                && _timeZone != Storm.Layout.TimeZoneDisplay.Exchange)
            {
                if (Query != null)
                {
                    // Handlers are removed before disposing so the old query can't raise events
                    // into this object.
                    Query.PropertyChanged -= OnPropertyChanged;
                    Query.ListChanged -= OnQueryListChanged;
                    Query.Dispose();
                }

                Init();
            }
        }

        /// <summary>
        /// An empty sequence when there is no query, so callers can always enumerate the result.
        /// </summary>
        public override IEnumerable<ForwardCurveRow> Result => Query ?? Enumerable.Empty<ForwardCurveRow>();

        public bool AlwaysShowSettle => _alwaysShowSettle;
    }
}
