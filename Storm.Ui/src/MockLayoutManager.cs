/*
 * Answers every cell lookup with one shared range, moved to the requested cell before it is
 * yielded.
 */
using Storm.Layout;
using System.Collections.Generic;

namespace Storm.Ui
{
	class MockLayoutManager : LayoutManager
	{
		readonly IRange _range;

		public MockLayoutManager(IRange range)
		{
			_range = range;
		}

		public IEnumerable<IRange> RangesFor(Point cell)
		{
			_range.Position = cell;
			yield return _range;
		}
	}
}
