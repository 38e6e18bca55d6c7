using System;

namespace Storm.NewRtd
{
	/// <summary>
	/// Bars from <paramref name="startIndex"/> to <paramref name="endIndex"/> of an intraday page changed.
	/// </summary>
	internal delegate void PageUpdatedEventHandler(IntradayPageBase sender, int startIndex, int endIndex, DateTime startDate, DateTime endDate);
}
