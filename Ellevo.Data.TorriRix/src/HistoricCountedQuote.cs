/*
 * Exposes one historic price record, taken from an asynchronous query result, through the Quote
 * field interface. When the query's response arrives, the first record is cached and Changed is
 * raised. Query property changes are forwarded as Status or ErrorMessage changes. Get<T> picks a
 * static getter by T, while GetSlow maps an untyped field through one chain. OnReleased detaches
 * both query handlers and then disposes the query.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;


namespace Ellevo.Data.TorriRix
{
    public partial class HistoricCountedQuote : RefCountedImpl, Quote, INotifyPropertyChanged
    {
        /// <summary>
        /// Cached delegates that Get&lt;T&gt; chooses between by comparing T. Each has exactly the
        /// shape Func&lt;HistoricData,Field&lt;T&gt;,T&gt; for its own T, so the later cast to that
        /// shape succeeds.
        /// </summary>
        static readonly Func<HistoricData,Field<double?>,double?> _getDouble = GetDouble;
        static readonly Func<HistoricData,Field<long?>,long?> _getLong = GetLong;
        static readonly Func<HistoricData,Field<DateTime?>,DateTime?> _getDateTime = GetDateTime;
        static readonly Func<HistoricData,Field<string>,string> _getString = GetString;

        /// <summary>
        /// Settle has no value of its own: GetDouble and GetSlow both answer it with the record's
        /// Close. Its data type is taken from the legacy Close field.
        /// </summary>
        static readonly Field<double?> SettleField = new CustomField<double?>("Settle", SpecialFields.Legacy.Close.DataType);
        static readonly Field<DateTime?> SettleDateField = new CustomField<DateTime?>("SettleDate", FieldDataType.Date);


        /// <summary>
        /// Fields reported through Quote.Fields. GetSlow has a branch for every entry here, and
        /// fields outside this list read as null.
        /// </summary>
        static Field[] __fields =
            {
                SpecialFields.Legacy.Open,
                SpecialFields.Legacy.High,
                SpecialFields.Legacy.Low,
                SpecialFields.Legacy.Close,
                SpecialFields.Legacy.OpenInterest,
                SpecialFields.Legacy.Volume,
                SpecialFields.Legacy.DisplayDate,
                Fields.Symbol,
                SettleField,
                SettleDateField
            };

        readonly AsyncQueryResult<HistoricData> _query;
        HistoricData _quote;

        void OnQueryResponseReceived(IAsyncQueryResult<HistoricData> sender)
        {
            // An empty result leaves _quote null, so Get returns default and GetSlow returns null
            // until a later response brings a record. The handler passes null as the field
            // argument.
            _quote = _query.FirstOrDefault();

            this.Changed?.Invoke(this, null);
        }

        void OnQueryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var handler = this.PropertyChanged;

            if (handler == null)
                return;

            switch (e.PropertyName)
            {
                // A null property name means every property may have changed. It is treated like a
                // DownloadStatus change, so Status is announced.
                case null:
                case nameof(_query.DownloadStatus):
                    handler(this, new PropertyChangedEventArgs(nameof(Status)));
                    break;
                case nameof(_query.ErrorDescription):
                    handler(this,  new PropertyChangedEventArgs(nameof(ErrorMessage)));
                    break;
            }
        }

        /// <summary>
        /// Returns default(T) when no record has arrived yet or when T is none of the four
        /// supported types. For example, a Field&lt;int?&gt; always yields null.
        /// </summary>
        public T Get<T>(Field<T> field)
        {
            if (_quote is null)
                return default(T);

            Delegate getter;

            if (typeof(T) == typeof(double?))
                getter = _getDouble;
            else
            if (typeof(T) == typeof(long?))
                getter = _getLong;
            else
            if (typeof(T) == typeof(DateTime?))
                getter = _getDateTime;
            else
            if (typeof(T) == typeof(string))
                getter = _getString;
            else
                return default(T);

            // Because getter was chosen by exact equality with typeof(T), the as-cast yields the
            // matching delegate and is never null here.
            return (getter as Func<HistoricData,Field<T>,T>)(_quote,field);
        }

        static double? GetDouble(HistoricData quote,Field<double?> field)
        {
            if (field == SpecialFields.Legacy.Open)
                return quote.Open;
            if (field == SpecialFields.Legacy.High)
                return quote.High;
            if (field == SpecialFields.Legacy.Low)
                return quote.Low;
            // Close and Settle share one value.
            if (field == SpecialFields.Legacy.Close || field == SettleField)
                return quote.Close;
            return null;
        }

        static long? GetLong(HistoricData quote,Field<long?> field)
        {
            if (field == SpecialFields.Legacy.OpenInterest)
                return quote.OpenInterest;
            if (field == SpecialFields.Legacy.Volume)
                return quote.Volume;
            return null;
        }

        static DateTime? GetDateTime(HistoricData quote,Field<DateTime?> field)
        {
            // DisplayDate is nullable on the record, so a missing date stays null instead of being
            // converted.
            if (field == SpecialFields.Legacy.DisplayDate)
                return quote.DisplayDate?.AsDateTime;
            // SettleDate comes from the record's constructor-set Date, so it is never null once a
            // record exists.
            if (field == SettleDateField)
                return quote.Date;
            return null;
        }

        static string GetString(HistoricData quote,Field<string> field)
        {
            if (field == Fields.Symbol)
                return quote.PriceSymbol;
            return null;
        }

		/// <summary>
		/// Untyped counterpart of Get&lt;T&gt; with the same field-to-property mapping. Values come
		/// back boxed, and this path serves callers that only hold a non-generic Field.
		/// </summary>
		public object GetSlow(Field field)
		{
            if (_quote is null)
    			return null;
	        if (field == SpecialFields.Legacy.Open)
				return _quote.Open;
			if (field == SpecialFields.Legacy.High)
				return _quote.High;
			if (field == SpecialFields.Legacy.Low)
				return _quote.Low;
			if (field == SpecialFields.Legacy.Close || field == SettleField)
				return _quote.Close;
			if (field == SpecialFields.Legacy.Volume)
				return _quote.Volume;
			if (field == SpecialFields.Legacy.OpenInterest)
				return _quote.OpenInterest;
			if (field == SpecialFields.Legacy.DisplayDate)
				return _quote.DisplayDate?.AsDateTime;

		    if (field == Fields.Symbol)
                return _quote.PriceSymbol;
            if (field == SettleDateField)
                return _quote.Date;

			return null;
		}


		public event Action<Quote,Field> Changed;
        IEnumerable<Field> Quote.Fields { get { return __fields; } }
        public event Action<Quote> FieldsChanged;

        public SynchronizationStatus Status
        {
            get
            {
                // Only Succeeded maps to Ok, and only Sent and SearchingCache map to InProgress.
                // Every other status, Failed included, reports Failed.
                switch (_query.DownloadStatus)
                {
                    case DownloadStatus.Succeeded:
                        return SynchronizationStatus.Ok;
                    case DownloadStatus.Failed:
                        return SynchronizationStatus.Failed;
                    case DownloadStatus.Sent:
                    case DownloadStatus.SearchingCache:
                        return SynchronizationStatus.InProgress;
                    default:
                        return SynchronizationStatus.Failed;
                }
            }
        }

        public string ErrorMessage => _query.ErrorDescription?.ToString();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers are detached before Dispose, so query events raised during or after disposal no
        /// longer reach this object.
        /// </summary>
        protected override void OnReleased()
        {
            _query.PropertyChanged -= OnQueryPropertyChanged;
            _query.ResponseReceived -= OnQueryResponseReceived;
            _query.Dispose();
        }


        /// <summary>
        /// A single record: Date is fixed at construction, and every other value is settable and
        /// may stay null.
        /// </summary>
        private sealed class HistoricData
        {
            public HistoricData(DateTime date)
            {
                Date = date;
            }

            public Date? DisplayDate { get; set; }
            public string PriceSymbol { get; set; }
            public double? Close { get; set; }
            public double? Open { get; set; }
            public double? High { get; set; }
            public double? Low { get; set; }
            public long? OpenInterest { get; set; }
            public long? Volume { get; set; }
            public DateTime Date { get; }


            public override string ToString() => this.ToStructuralString(", ");
        }
    }
}
