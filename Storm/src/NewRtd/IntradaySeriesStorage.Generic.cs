/*
 * Keeps one series per key in a dictionary. Series are created lazily through the abstract
 * MakeSeries, and the shared change handler is attached as each one is added. Remove and Dispose
 * detach that handler before disposing a series, so a disposed series is no longer wired to it.
 * Subclasses decide how a key is built from symbol, compression and missing-bar options, and how a
 * series is made from that key.
 */
using System;
using System.Collections.Generic;
using Ellevo.Data;

namespace Storm.NewRtd
{
	internal abstract class IntradaySeriesStorage<TSymbol, TSeriesKey, TSeries, TChangedEventHandler> : IIntradayStorage<TSymbol, TSeriesKey, TSeries>, IDisposable
		where TSeries : class, IIntradaySeriesBase, INotifyIntradayDataChanged<TChangedEventHandler>
	{
		private readonly Dictionary<TSeriesKey, TSeries> _series;
		private readonly TChangedEventHandler _changedHandler;

		public abstract TSeriesKey MakeSeriesKey(TSymbol symbol, int compression, MissingBarOptions missingBarOptions);

		protected abstract TSeries MakeSeries(TSeriesKey key);

		public IntradaySeriesStorage(TChangedEventHandler changedHandler)
		{
			_series = new();
			_changedHandler = changedHandler;
		}

		public IEnumerable<TSeries> AllSeries => _series.Values;

		public void Dispose()
		{
			foreach (var series in _series.Values)
			{
				series.RemoveHandler(_changedHandler);
				series.Dispose();
			}

			_series.Clear();
		}

		public TSeries GetOrAdd(TSeriesKey key)
		{
			if (_series.TryGetValue(key, out var series))
				return series;
			// MakeSeries runs only on a miss, so a repeated key returns the stored instance
			// without attaching the handler again.
			series = MakeSeries(key);
			series.AddHandler(_changedHandler);
			_series.Add(key, series);
			return series;
		}

		public bool Remove(TSeriesKey key)
		{
			if (_series.TryGetValue(key, out var series))
			{
				series.RemoveHandler(_changedHandler);
				series.Dispose();
				_series.Remove(key);
				return true;
			}

			return false;
		}
	}
}
