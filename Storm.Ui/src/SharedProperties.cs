using System.Threading;
using Ellevo.CrashReporting;

namespace Storm.Ui
{
    /// <summary>
    /// The add-in's view of the properties the RTD side shares (<see cref="Storm.SharedProperties"/>): one crash reporter
    /// and one Excel-thread context for the whole process.
    /// </summary>
    internal static class SharedProperties
    {
        public static CrashReporter CrashReporter => Storm.SharedProperties.CrashReporter;

        public static SynchronizationContext SynchronizationContext => Storm.SharedProperties.SynchronizationContext;
    }
}
