namespace Ellevo.Data
{
	/// <summary>
	/// Specifies how a field is aggregated when bars are aggregated. The values in this enumeration are distinguishable with and without the static TimeSeries.AsAccumulated or TimeSeries.UnAsAccumulated methods.
	/// </summary>
	public enum FieldAggregationMethod
	{
		/// <summary>
		/// Specifies that the value is not aggregated.
		/// </summary>
		None = 0,

		/// <summary>
		/// Specifies that the value is aggregated by returning the value of first bar in the range.
		/// </summary>
		First = 1,

		/// <summary>
		/// Specifies that the value is aggregated by returning the maximum for the range.
		/// </summary>
		Max = 2,

		/// <summary>
		/// Specifies that the value is aggregated by returning the minimum value for the range.
		/// </summary>
		Min = 3,

		/// <summary>
		/// Specifies that the value is aggregated by returning the value of the last bar in the range.
		/// </summary>
		Last = 4,

		/// <summary>
		/// Specifies that the value is aggregated by returning the average value for the range.
		/// </summary>
		Average = 5,

		/// <summary>
		/// Specifies that field should represent accumulated value. For example, children contract historyBars are added to the historyBar of the parent curve contract.
		/// Curve should be aggregated like normal, except these fields will have the children value added instead of taking a weighted average value or first value.
		/// It means that when this quote is aggregated, the fields of each quote need to be only accumulated with other fields by the same aggregation method.
		/// More simply, the "tie" to sum up has to be cut by finding the lowest common denominator first, and attaching the amount found at that denominator to the aggregate
		/// </summary>
		Accumulated = 6
	}
}
