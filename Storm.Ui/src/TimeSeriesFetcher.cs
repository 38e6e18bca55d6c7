using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ellevo.Data;
using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// One symbol's history for a static table (<see cref="FetcherWrapper"/>): the series of the table's period, from the
    /// server's time series facet, given once its bars have come or it failed, with the step that lays it over the dates all the
    /// table's symbols share, its gaps filled as the table's blanks strategy asks.
    /// </summary>
    internal class TimeSeriesFetcher : Fetcher<(TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>)>
    {
        private readonly TaskCompletionSource<(TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>)> _source =
            new TaskCompletionSource<(TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>)>(TaskCreationOptions.RunContinuationsAsynchronously);

        public TimeSeriesFetcher(ConnectionSet connections, IPreferences preferences, IDateOptions dateOptions, SymbolData symbol,
            IDailyDataQueryProvider dailyDataQueryProvider)
        {
            var timeSeries = connections.MarketConnection.AsFacet<TimeSeriesFacet>()
                .GetTimeSeries(symbol.ToSymbolEntity(), dateOptions.ToAggregation());
            var fillType = GetFillType(preferences.BlanksStrategy);
            Func<TimeSeries, List<DateTime>, TimeSeries> align = fillType == null
                ? (series, times) => series
                : (series, times) => SharedTimesFillingProxy.Make(series, times, fillType.Value);

            void Loaded()
            {
                // Its status turns stable before its bars come: the series is loaded once initialized (or failed)
                if (timeSeries.IsInitialized || timeSeries.Status == SynchronizationStatus.Error)
                    _source.TrySetResult((timeSeries, align));
            }

            timeSeries.Initialized += (sender, args) => Loaded();
            timeSeries.PropertyChanged += (sender, args) => Loaded();
            Loaded();
        }

        public Task<(TimeSeries, Func<TimeSeries, List<DateTime>, TimeSeries>)> Result => _source.Task;

        public bool TryCancel() => _source.TrySetCanceled();

        private static DataFillingFillType? GetFillType(BlanksStrategy blanksStrategy) => blanksStrategy switch
        {
            BlanksStrategy.UsePrevious => DataFillingFillType.FillForward,
            BlanksStrategy.UseNext => DataFillingFillType.FillBackward,
            BlanksStrategy.Interpolate => DataFillingFillType.Interpolate,
            _ => null
        };
    }
}
