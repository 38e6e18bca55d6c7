using System;

namespace Storm.NewRtd
{
	/// <summary>
	/// The subscribers of <paramref name="referenceDate"/> between the two offsets have new values.
	/// </summary>
	internal delegate void CombinedIntradaySeriesChangedHandler(CombinedIntradaySeries sender, DateTime? referenceDate, int fromOffset, int toOffset);
}
