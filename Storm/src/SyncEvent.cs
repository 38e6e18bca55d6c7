/*
 * Defines shared value types: the bar fields, the arguments of a chunk change notification, the
 * outcome of looking up a bar, and the ways date-time fields can be represented.
 */
using System;
using MvData = Ellevo.Data;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace Storm {
	public enum HistoryBarField { TradeDate,
		Open,
		High,
		Low,
		Close,
		Volume,
		OpenInterest,
		MidPoint,
		DisplayDate,
		ExpirationDate
	}
	public struct ChunkChangeEventArgs<T> where T : struct, MvData.IStandardDailyBar
	{
		public IHistoryChunk<T> Source;
		public StorageChangeType ChangeType;
	}
	public enum BarFindResult { Found, EmptyDate, WaitingForData, OutOfBounds }

	public enum DateTimeFieldHandling { DateString, DateTimeString, DateTime, Date }
}
