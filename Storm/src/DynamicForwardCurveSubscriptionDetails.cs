/*
 * Keeps one forward-curve query alive and refreshes it every three minutes from a System.Timers
 * timer, as well as whenever RefreshData is called; Status and Result read straight from that
 * query.
 */
using System;
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;
using System.Timers;

namespace Storm {
	internal class DynamicForwardCurveSubscriptionDetails : ForwardCurveSubscriptionDetails {
		public AsyncQueryResult<ForwardCurveRow> Query { get; set; }
        /// <summary>
        /// Fires on a thread-pool thread, so its handler shares _queryLock with Dispose.
        /// </summary>
        private Timer _timer;
        private readonly object _queryLock = new object();

		public DynamicForwardCurveSubscriptionDetails(string key, AsyncQueryResult<ForwardCurveRow> query) : base(key)
		{
            _timer = new Timer(TimeSpan.FromMinutes(3.0).TotalMilliseconds);
            _timer.Elapsed += OnTimerTick;
            _timer.Start();

			Query = query;
		}

        private void OnTimerTick(object sender, ElapsedEventArgs e) {
            lock (_queryLock) {
                // A tick that arrives after Dispose has cleared Query finds null and does nothing.
                if (Query != null)
                    Query.Refresh();
            }
        }

		public override void Dispose()
		{
			base.Dispose();
            _timer.Dispose();
			lock (_queryLock) {
				Query.Dispose();
				Query = null;
			}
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
