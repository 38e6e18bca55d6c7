using System;
using System.Threading.Tasks;

namespace Ellevo.Data
{
    public static class TimeSeriesExtensions
    {
        public static async Task WaitInitializedAsync(this TimeSeries timeSeries, bool throwIfError = true)
        {
            if (timeSeries == null) throw new ArgumentNullException("timeSeries");

            if (timeSeries.IsInitialized)
            {
                return;
            }

            if (timeSeries.Status == SynchronizationStatus.Error)
            {
                if (throwIfError)
                {
                    throw new SynchronizationStatusErrorException((timeSeries as WithErrorCode)?.ErrorCode, timeSeries.ErrorMessage);
                }

                return;
            }

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            EventHandler<TimeSeriesChangedEventArgs> initializedHandler = null;
            initializedHandler = (sender, args) =>
            {
                timeSeries.Initialized -= initializedHandler;
                tcs.SetResult(true);
            };
            timeSeries.Initialized += initializedHandler;
            await tcs.Task;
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

            if (timeSeries.TryGetUnderlyingTimeSeriesOfType(out ICombinedCurveTimeSeries combinedCurveTimeSeries))
            {
                return combinedCurveTimeSeries.CommonIdHolder;
            }

            return null;
        }

        public static bool TryGetUnderlyingTimeSeriesOfType<T>(this TimeSeries timeSeries, out T targetTimeSeries)
            where T : class, TimeSeries
        {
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
            while (timeSeries is ITimeSeriesProxy proxy)
            {
                timeSeries = proxy.Real;
            }
            return timeSeries;
        }
    }
}
