using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using Ellevo.CrashReporting;

namespace Storm
{
    /// <summary>
    /// Will contain properties, which need to be shared in a safe fashion between multiple instances of the RTD
    /// and in the Aclog Channels.
    /// </summary>
    public static class SharedProperties
    {
        private static SynchronizationContext _current;
        private static CrashReporter _reporter;

        public static SynchronizationContext SynchronizationContext
        {
            get
            {
                {
                    if (_current == null)
                    {
                        // The host's context (Excel's thread) when it has one; else a WPF dispatcher of this thread.
                        _current = SynchronizationContext.Current ?? CreateDispatcherContext();
                    }
                    return _current;
                }
            }
        }

        /// <summary>Kept apart so that no WPF type loads where the host gives a context.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SynchronizationContext CreateDispatcherContext()
        {
            var dispatcher = Dispatcher.CurrentDispatcher;

            dispatcher.UnhandledException += OnDispatcherUnhandledException;

            var context = new DispatcherSynchronizationContext(dispatcher);
            SynchronizationContext.SetSynchronizationContext(context);
            return context;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            try
            {
                if (AppDomain.CurrentDomain.IsFinalizingForUnload())
                    return;

                CrashReporter.QuickReport(args.Exception, showUi: true);
                args.Handled = true;
            }
            catch
            {
                //does not get better :-/
            }
        }

        public static CrashReporter CrashReporter
        {
            get
            {
                {
                    if (_reporter == null)
                        _reporter = new CrashReporter("TorriRix ExcelTools RTD", showUi: true, false, TryGetVersion());

                    return _reporter;
                }
            }
        }

        private static Version TryGetVersion()
        {
            try
            {
                return Assembly.GetAssembly(typeof(SharedProperties)).GetName().Version;
            }
            catch
            {
                return null;
            }
        }
    }
}
