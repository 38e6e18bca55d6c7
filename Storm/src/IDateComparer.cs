/*
 * Declares a date range test and an ordering of bar dates against targets.
 */
using System;

namespace Storm {
	public interface IDateComparer
	{
		bool FallsWithinRange(DateTime targetDate, DateTime fromDate, DateTime? toDate);
		int Compare(DateTime barDate, DateTime targetDate);
	}
}
