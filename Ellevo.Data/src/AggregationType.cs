namespace Ellevo.Data
{
	/// <summary>
	/// Bar aggregation types.
	/// </summary>
	public enum AggregationType
	{
		/// <summary>
		///	Daily bars.
		/// </summary>
		Daily = 0,

		/// <summary>
		/// Weekly bars.
		/// </summary>
		Weekly = 1,

		/// <summary>
		/// Monthly bars.
		/// </summary>
		Monthly = 2,

		/// <summary>
		/// Forward curve bar aggregation settings.
		/// </summary>
		ForwardCurve = 3,

		/// <summary>
		/// Quarterly bars.
		/// </summary>
		Quarterly = 4,

		/// <summary>
		/// Yearly bars.
		/// </summary>
		Yearly = 5,

		/// <summary>
		/// Intraday (minute) bars.
		/// </summary>
		Intraday = 6,

		/// <summary>
		/// Tick bars.
		/// </summary>
		Tick = 7,

		/// <summary>
		/// Block trades.
		/// </summary>
		Block = 8,

		/// <summary>
		/// Seasonal bars.
		/// </summary>
		Seasonal = 9,

		// Continuation chart aggregations (ContinuationChartEntity.IsSupported).
		Price = 10,

		Volume = 11,

		OpenInterest = 12,

		Bar = 13,

		// Names the layouts give to the values above, and the aggregations of their own.
		Curve = ForwardCurve,

		SeasonalRange = Seasonal,

		SeasonalType = Seasonal,

		Weighted = 14,

		Linear = 15,

		DailyWithGaps = 16,
		// Names callers give to the members above, and members of their own.
		Any = 17,
		Close = 18,
		Eod = 19,
		Expiration = 20,
		High = 21,
		Instant = 22,
		Low = 23,
		Mid = 24,
		MinDaysToExpiration = 25,
		None = 26,
		Off = 27,
		Open = 28,
		Pre = 29,
		Range = 30,
		Vwap = 31,
		Custom_5_Yearly = 32,
		CustomByMinute = Intraday,
		CustomByTransaction = Tick,
		Custom = 39,
		YearsToExpiration = 33,
		Gregorian = 34,
		Rolling = 35,
		ActualReporting = 36,
		SeasonAdjustedReporting = 37,
		EarningsReporting = 38
	}
}
