using System;
using System.Reflection;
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
                        var dispatcher = Dispatcher.CurrentDispatcher;

                        dispatcher.UnhandledException += OnDispatcherUnhandledException;

                        _current = new DispatcherSynchronizationContext(dispatcher);
                        SynchronizationContext.SetSynchronizationContext(_current);
                    }
                    return _current;
                }
            }
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            try
            {
                if (AppDomain.CurrentDomain.IsFinalizingForUnload())
                    return;

                _reporter.QuickReport(args.Exception, showUi: true);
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
