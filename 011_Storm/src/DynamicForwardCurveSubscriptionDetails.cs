using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using System.Timers;

namespace Storm {
	internal class DynamicForwardCurveSubscriptionDetails : ForwardCurveSubscriptionDetails {
		public AsyncQueryResult<ForwardCurveRow> Query { get; set; }
        private Timer _timer;

		public DynamicForwardCurveSubscriptionDetails(string key, AsyncQueryResult<ForwardCurveRow> query) : base(key)
		{
            _timer = new Timer(TimeSpan.FromMinutes(3.0).TotalMilliseconds);
            _timer.Elapsed += OnTimerTick;
            _timer.Start();

			Query = query;
		}

        private void OnTimerTick(object sender, ElapsedEventArgs e) {
            Query.Refresh();
        }

		public override void Dispose()
		{
			base.Dispose();
			Query.Dispose();
			Query = null;
            _timer.Dispose();
		}

		protected override void RefreshData()
		{
			Query.Refresh();
		}

		public override DownloadStatus Status
		{
			get { return Query.DownloadStatus; }
		}

		public override IEnumerable<ForwardCurveRow> Result
		{
			get { return Query; }
		}
	}
}
