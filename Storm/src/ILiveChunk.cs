using System;
using MvData = Ellevo.Data;

namespace Storm
{
	/// <summary>
	/// A chunk whose last bar keeps changing with live data.
	/// </summary>
	internal interface ILiveChunk<T> : IHistoryChunk<T> where T : struct, MvData.IStandardDailyBar
	{
		event Action<IHistoryChunk<T>, DateTime?> BarChanged;
	}
}
