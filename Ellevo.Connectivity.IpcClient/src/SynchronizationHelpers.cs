using System;
using System.Diagnostics;
using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class SynchronizationHelpers
    {
        /// <summary>
        /// Runs <paramref name="action"/> in <paramref name="context"/>, or at once on this thread when
        /// there is none; an exception is traced, never thrown at the caller.
        /// </summary>
        public static void SafePost(SynchronizationContext context, Action action)
        {
            void Run()
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error in a server connection callback: " + ex);
                }
            }

            if (context == null)
                Run();
            else
                context.Post(_ => Run(), null);
        }

        public static void SafePost(SynchronizationContext context, SendOrPostCallback callback, object state)
            => SafePost(context, () => callback(state));

        public static void SafePost<T1, T2>(SynchronizationContext context, Action<T1, T2> action, T1 arg1, T2 arg2)
            => SafePost(context, () => action(arg1, arg2));

        public static void SafePost<T1, T2, T3>(SynchronizationContext context, Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
            => SafePost(context, () => action(arg1, arg2, arg3));
    }
}
