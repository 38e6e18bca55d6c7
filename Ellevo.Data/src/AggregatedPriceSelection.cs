namespace Ellevo.Data
{
	/// <summary>
	/// Specifies how the garden spot should choose which price to use when there are multiple prices available.
	/// </summary>
	public enum AggregatedPriceSelection
	{
		/// <summary>
		/// Specifies to show the average price of all available prices. This option is only valid for assessments.
		/// </summary>
		AveragePrice = 0,

		/// <summary>
		/// Specifies to show a single price from the set of available prices. This option is the only option valid for non-assessments.
		/// </summary>
		LastPrice = 1,

		/// <summary>
		/// The settlement price: the single last price of the period.
		/// </summary>
		Settlement = LastPrice,
		// Names callers give to the members above, and members of their own.
		Average = AveragePrice,
		Close = LastPrice,
		Trade = LastPrice,
		Open = 2,
		Bid = 3,
		Ask = 4,
		Last = LastPrice
	}
}
