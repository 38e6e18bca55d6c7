using System.Runtime.CompilerServices;
using QuadeRex;

namespace Storm.Tests.Storm
{
    /// <summary>
    /// The spreadsheet's one thread for the whole run. The add-in and its RTD servers take their context once a process
    /// (SharedProperties), from the first that asks: taken here, before any test, it runs their work one item at a time, as Excel's thread does.
    /// </summary>
    internal static class SpreadsheetThread
    {
        public static readonly ThreadPoolSynchronizationContext Context = new ThreadPoolSynchronizationContext();

        [ModuleInitializer]
        internal static void TakeIt() => Context.Send(_ => _ = SharedProperties.SynchronizationContext, null);
    }
}
