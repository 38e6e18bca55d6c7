/*
 * Opens a writable, per-process instance of an open-subscriptions counter, creating its
 * multi-instance category first if the machine lacks it. Both steps run once in the static
 * constructor and swallow every exception. If the category cannot be created or opened, CanPublish
 * stays false and SubscriptionsCount stays null, so callers must check CanPublish before touching
 * the counter.
 */
using System.Diagnostics;

namespace Storm
{
    class PerformanceCounters
    {
        public static readonly bool CanPublish = false;
        public static readonly PerformanceCounter SubscriptionsCount = null;

        static PerformanceCounters()
        {
            // Here, we're trying to create them if they don't exist
            try
            {
                bool categoryExists = PerformanceCounterCategory.Exists("TorriRix ExcelTools");
                if (!categoryExists)
                {
                    PerformanceCounterCategory.Create("TorriRix ExcelTools", "Counters related to TorriRix ExcelTools", PerformanceCounterCategoryType.MultiInstance, new CounterCreationDataCollection(
                        new[]
                        {
                            new CounterCreationData(
                                "Subscriptions", 
                                " Number of open RTD subscriptions",
                                PerformanceCounterType.NumberOfItems32)
                        }));
                }
            }
            catch { }

            try
            {
                // Checked again because the create step may have failed silently; the counter
                // instance is named after the current process.
                if (PerformanceCounterCategory.Exists("TorriRix ExcelTools"))
                {
                    SubscriptionsCount = new PerformanceCounter(
                        "TorriRix ExcelTools",
                        "Subscriptions",
                        Process.GetCurrentProcess().ProcessName,
                        false);

                    CanPublish = true;
                }
            }
            catch { }
        }
    }
}
