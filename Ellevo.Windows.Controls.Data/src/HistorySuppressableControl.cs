/*
 * Counts nested suppression requests in a depth field; history stays suppressed until every
 * SuppressHistory call is matched by UnsuppressHistory.
 */
using System.Windows.Controls;

namespace Ellevo.Windows.Controls.Data;

public class HistorySuppressableControl : UserControl , IHistorySuppressable
{
	public bool IsHistorySuppressed => _suppressHistoryDepth > 0;
	int _suppressHistoryDepth;
	public bool SuppressHistory()
	{
		_suppressHistoryDepth++;
		return true;
	}
	public bool UnsuppressHistory()
	{
		// Extra calls return false instead of pushing the depth below zero.
		if (!IsHistorySuppressed)
			return false;
		_suppressHistoryDepth--;
		return true;
	}
}
