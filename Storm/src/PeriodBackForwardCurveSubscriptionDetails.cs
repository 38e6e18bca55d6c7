/*
 * Resolves a curve date from the stored date string and time zone, then asks the subscription
 * manager for the matching query result. Every refresh repeats both steps rather than reusing the
 * old result.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Storm.Layout;

namespace Storm {
	internal class PeriodBackForwardCurveSubscriptionDetails : ForwardCurveSubscriptionDetails
	{
        private AsyncQueryResult<ForwardCurveRow> _result;
        private AsyncServerConnection _connection;
        private string _symbol;
        private string _date;
        private Conversions _conversions;
        private Action<RequestID, UpdateValue> _callback;
        private Action<IAsyncQueryResult<ForwardCurveRow>> _handler;
        private TimeZoneDisplay _timeZone;
        private int _type;

		public PeriodBackForwardCurveSubscriptionDetails(AsyncServerConnection connection, string key, string symbol, string date
            , int curveType , Conversions conversions, TimeZoneDisplay timeZone, Action<RequestID, UpdateValue> callback) : base(key)
		{
            _connection = connection;
            _symbol = symbol;
            _date = date;
            _conversions = conversions;
            _callback = callback;
            _type = curveType;
            _timeZone = timeZone;
            // Built once and reused, so the same delegate can be detached from one result and
            // attached to the next.
            _handler = ForwardCurveSubscriptionManager.CreateHandler(this, _callback);
            // Requests immediately, so Result and Status have a result to read as soon as
            // construction ends.
            SendRequest();

        }

        private void SendRequest() {
            var curveDate = CurveDateUtils.GetCurveDate(_date, _timeZone);

            // Only the first tuple item is sent as the request date; the rest of the tuple is not
            // used here.
            string curveReqDate = curveDate.Item1;
            // Detaching stops the replaced result from still driving the callback.
            if (_result != null)
                _result.ResponseReceived -= _handler;
            
            _result = ForwardCurveSubscriptionManager.GetResultForDate(_connection, curveReqDate, _symbol, _conversions, _type);
            _result.ResponseReceived += _handler;
        }

		public override IEnumerable<ForwardCurveRow> Result
		{
			get { return _result; }
		}

		public override DownloadStatus Status
		{
			get { return _result.DownloadStatus; }
		}

		protected override void RefreshData()
		{
		    SendRequest();
		}
	}
}
