using System;

namespace Storm
{
	/// <summary>
	/// The part of a history chunk that does not depend on its bar type.
	/// </summary>
	public interface IHistoryChunk : IDisposable
	{
		DateTime Begin { get; }
		DateTime? End { get; }
		int Count { get; }
		bool IsEmpty { get; }
		bool IsReady { get; }
		bool? EOD { get; }
		bool Current { get; }
		bool FixAggregatedData { get; }

		DateTime? GetEODCheckResult();
	}
}
