/*
 * Describes a dated span, open-ended when End is null, that can build its own check query.
 */
using System;

namespace Storm
{
	public interface IChunkData<T> where T : Ellevo.Data.IStandardDailyBar
    {
		DateTime Begin { get; }
		DateTime? End { get; }
        Ellevo.Connectivity.IpcClient.IAsyncQueryResult<T> MakeCheckQuery();
	}
}
