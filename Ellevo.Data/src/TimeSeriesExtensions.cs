/*
 * Waits for a time series to finish initializing and walks chains of ITimeSeriesProxy wrappers
 * through their Real property. WaitInitializedAsync completes once the series is initialized or
 * its status becomes Error, and the lookup methods follow Real links until a matching type or a
 * non-proxy series is reached.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Ellevo.Data
{
    public static class TimeSeriesExtensions
    {
        public static async Task WaitInitializedAsync(this TimeSeries timeSeries, bool throwIfError = true)
        {
            if (timeSeries == null) throw new ArgumentNullException("timeSeries");

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            EventHandler<TimeSeriesChangedEventArgs> initializedHandler = (sender, args) => tcs.TrySetResult(true);
            PropertyChangedEventHandler statusHandler = (sender, args) => { if (timeSeries.Status == SynchronizationStatus.Error) tcs.TrySetResult(false); };
            // Both handlers are attached before the state check below, so an initialization or
            // error arriving between the check and the await still completes the task.
            timeSeries.Initialized += initializedHandler;
            timeSeries.PropertyChanged += statusHandler;
            try
            {
                if (!timeSeries.IsInitialized && timeSeries.Status != SynchronizationStatus.Error)
                {
                    await tcs.Task;
                }
            }
            finally
            {
                timeSeries.Initialized -= initializedHandler;
                timeSeries.PropertyChanged -= statusHandler;
            }

            // Runs after the handlers are removed; with throwIfError false an errored series
            // returns normally, and an initialized series never throws, whatever its status.
            if (!timeSeries.IsInitialized && timeSeries.Status == SynchronizationStatus.Error && throwIfError)
            {
                throw new SynchronizationStatusErrorException((timeSeries as WithErrorCode)?.ErrorCode, timeSeries.ErrorMessage);
            }
        }

        /// <summary>
        /// Looks for a <see cref="TimeSeries"/>-implementation that implements <see cref="WithFieldSetId"/> in the chain of <see cref="TimeSeries"/>-instances
        /// decorating with <see cref="TimeSeriesProxy"/>.
        /// If there isn't one it returns null.
        /// </summary>
        public static WithFieldSetId TryGetWithFieldSetId(this TimeSeries timeSeries)
        {
            if (timeSeries is WithFieldSetId withFieldSetId)
            {
                return withFieldSetId;
            }

            if (timeSeries is TimeSeriesProxy proxy)
            {
                return proxy.Real.TryGetWithFieldSetId();
            }

            // Walks the ITimeSeriesProxy chain from this series; a combined-curve series found
            // there supplies its CommonIdHolder.
            if (timeSeries.TryGetUnderlyingTimeSeriesOfType(out ICombinedCurveTimeSeries combinedCurveTimeSeries))
            {
                return combinedCurveTimeSeries.CommonIdHolder;
            }

            return null;
        }

        public static bool TryGetUnderlyingTimeSeriesOfType<T>(this TimeSeries timeSeries, out T targetTimeSeries)
            where T : class, TimeSeries
        {
            // The series itself is tested first; a null start, or a proxy whose Real is null, ends
            // the walk with false.
            for (var ts = timeSeries; ts != null; ts = (ts as ITimeSeriesProxy)?.Real)
            {
                if (ts is T result)
                {
                    targetTimeSeries = result;
                    return true;
                }
            }
            targetTimeSeries = null;
            return false;
        }

        public static TimeSeries GetUnderlyingSourceTimeSeries(this TimeSeries timeSeries)
        {
            // Returns the innermost series that is not an ITimeSeriesProxy, which is null when a
            // proxy in the chain has no Real.
            while (timeSeries is ITimeSeriesProxy proxy)
            {
                timeSeries = proxy.Real;
            }
            return timeSeries;
        }
    }
}
