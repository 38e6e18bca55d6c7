/*
 * Carries the outcome of a bar lookup: either a status alone with no chunk or index, or Found
 * together with the chunk and the bar's index in it.
 */
using Ellevo.Data;

namespace Storm
{
	public class BarHolder
	{
		public BarFindResult Status { get; private set; }
		public IHistoryChunk Chunk { get; private set; }
		public int? BarIndex { get; private set; }

		public BarHolder(BarFindResult status)
		{
			Status = status;
			Chunk = null;
			BarIndex = null;
		}

		public BarHolder(IHistoryChunk chunk, int index)
		{
			Status = BarFindResult.Found;
			Chunk = chunk;
			BarIndex = index;
		}
	}
}
