using System.Collections.Generic;

namespace Storm.DataSource.Series
{
	internal readonly partial struct DailySubscriber
	{
		/// <summary>
		/// Orders by date, then by subscriber id.
		/// </summary>
		public int CompareTo(DailySubscriber other)
		{
			int result = this.Date.CompareTo(other.Date);
			return result != 0 ? result : this.SubscriberId.CompareTo(other.SubscriberId);
		}

		public int Compare(DailySubscriber x, DailySubscriber y) => x.CompareTo(y);
	}

	internal sealed partial class SeriesSubscribers
	{
		private sealed partial class SubscriberDateComparer
		{
			/// <summary>
			/// Orders by date alone, so that a search finds any subscriber of a date.
			/// </summary>
			public int Compare(DailySubscriber x, DailySubscriber y) => x.Date.CompareTo(y.Date);
		}
	}
}
