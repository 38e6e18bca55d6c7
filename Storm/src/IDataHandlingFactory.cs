/*
 * Declares a factory that creates per-symbol history storage, merges several storages into
 * combined dates, and exposes the date-field handling and a filter for today's bar.
 */
using System;
using System.Collections.Generic;

using MvData = Ellevo.Data;

namespace Storm {
	public interface IDataHandlingFactory<T> where T : struct, MvData.IStandardDailyBar
	{
		HistoryStorage<T> MakeStorage(MvData.SymbolData symbol, MvData.MissingBarOptions missingDataOptions, ILogger log);

		CombinedDates<T> MakeCombinedDates(IEnumerable<HistoryStorage<T>> storages);

		DateTimeFieldHandling DateTimeFieldHandling { get; }
		Func<DateTime?, bool> TodayBarDateFilter { get; }
	}
}
