using System;
using Storm.Layout;

namespace Storm.Ui
{
    static class BackwardTableCompatibility
    {
        private static readonly Version __firstVersionThatSupportsIntradayDataFilling = new Version(4, 19, 0, 0);

        public static void EnsureBackwardCompatibility(this IHistoryOptions options, Version tableVersion)
        {
            if (options is HistoryOptions historyOptions)
            {
                if (historyOptions.DateOptions.SelectedPeriod == Ellevo.Data.AggregationType.Intraday)
                {
                    if (historyOptions.Preferences is HistoryPreferences historyPreferences)
                    {
                        // All three checks above must pass before the version is compared at all.
                        if (tableVersion == null || tableVersion < __firstVersionThatSupportsIntradayDataFilling)
                        {
                            historyPreferences.BlanksStrategy = SharedWindowProps.DefaultIntradayFillingMethod;
                        }
                    }
                }
            }
        }
    }
}
