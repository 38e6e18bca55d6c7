/*
 * Wraps a query supplied by the caller and has no timer, so it refreshes only when RefreshData is
 * called. Dispose frees the query and clears it, after which Status, Result and RefreshData have
 * nothing to read.
 */
using System.Collections.Generic;
using Ellevo.Connectivity.IpcClient;

namespace Storm {
	internal class StaticForwardCurveSubscriptionDetails : ForwardCurveSubscriptionDetails
	{
		public AsyncQueryResult<ForwardCurveRow> Query { get; set; }
		public StaticForwardCurveSubscriptionDetails(string key, AsyncQueryResult<ForwardCurveRow> query) : base(key)
		{
			Query = query;
		}

		public override void Dispose()
		{
			base.Dispose();
			Query.Dispose();
			Query = null;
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
