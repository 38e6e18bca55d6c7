/*
 * Carries the saved settings for a forward curve or matrix layout: row and leaf counts, chart and
 * date display switches, result fields and insert options. Every property here has a Saveable
 * attribute.
 */
namespace Storm.Layout
{
	public class ForwardCurveAndMatrixInfo
	{
		[Saveable(SaveType.Shallow)]
		public int NumberOfResultLeafs { get; set; }

		[Saveable(SaveType.Shallow)]
		public int NumberOfRows { get; set; }

		[Saveable(SaveType.Shallow)]
		public int? MaxNumOfRows { get; set; }

		[Saveable(SaveType.Shallow)]
		public bool ShowChart { get; set; }

		[Saveable(SaveType.Shallow)]
		public bool DisplayDates { get; set; }

		[Saveable(SaveType.Shallow)]
		public bool CurveDatesInSeparateRow { get; set; }

		[Saveable(SaveType.Shallow)]
		public string ChartName { get; set; }

		/// <summary>
		/// The only member saved Deep; every other property in this class is saved Shallow.
		/// </summary>
		[Saveable(SaveType.Deep)]
		public IInsertQuoteOptions Options { get; set; }

		[Saveable(SaveType.Shallow)]
		public string[] ResultFields { get; set; }

		[Saveable(SaveType.Shallow)]
		public DateDisplayMode DateDisplayMode { get; set; }

		[Saveable(SaveType.Shallow)]
		public bool IsSpreadMatrix { get; set; }

		[Saveable(SaveType.Shallow)]
		public bool ShowLastSettle { get; set; }
	}
}
