/*
 * Supplies a placeholder CurveDates that holds no dates and never changes, plus a guarded way to
 * read dates from any CurveDates. The placeholder reports Stable status with no error message. It
 * drops PropertyChanged subscriptions and has nothing to release on Dispose, so callers can treat
 * it like a live source. TryGetDates hands out dates only once a source is Stable and non-empty.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public static class CurveFacetHelpers
    {
        /// <summary>
        /// A null symbol throws here, so every placeholder built by this method carries a symbol.
        /// </summary>
        public static CurveDates GetEmptyCurveDates(string symbol) => 
            new EmptyCurveDatesImpl(symbol ?? throw new ArgumentNullException(nameof(symbol)));

        private sealed class EmptyCurveDatesImpl : CurveDates
        {
            public EmptyCurveDatesImpl(string symbol)
            {
                Symbol = symbol;
            }

            #region WithSymbol

            public string Symbol { get; }

            #endregion

            #region Curve Dates

            public ReadOnlyArray<DateTime> Dates => EmptyReadOnlyArray<DateTime>.Instance;

            #endregion

            #region WithSynchronizationStatus

            SynchronizationStatus WithSynchronizationStatus.Status => SynchronizationStatus.Stable;
            string WithSynchronizationStatus.ErrorMessage => null;

            /// <summary>
            /// The placeholder never raises change events, so subscribers are not stored and
            /// removing one does nothing.
            /// </summary>
            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { }
                remove { }
            }

            #endregion

            #region IDisposable

            void IDisposable.Dispose() { }

            #endregion
        }

        /// <summary>
        /// A single shared instance, so callers can compare against it or reuse it instead of
        /// allocating.
        /// </summary>
        public static CurveDates EmptyCurveDates { get; } = new EmptyCurveDatesImpl(string.Empty);

        public static bool TryGetDates(this CurveDates curveDates, out ReadOnlyArray<DateTime> dates)
        {
            // Any status other than Stable yields false, whatever Dates holds at the time.
            if (curveDates != null && curveDates.Status == SynchronizationStatus.Stable)
            {
                dates = curveDates.Dates;
                // A Stable source with zero dates still returns false, even though the empty array
                // is written to dates.
                return dates.Length > 0;
            }

            dates = default;
            return false;
        }
    }
}
