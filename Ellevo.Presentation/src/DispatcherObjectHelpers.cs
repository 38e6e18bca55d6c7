/*
 * Extension methods that run an action on a DispatcherObject's thread: directly when the caller is
 * already on it, otherwise queued with Dispatcher.BeginInvoke. The queued path returns without
 * waiting, so the action may run after the caller continues and its exceptions surface on the
 * dispatcher thread. The overloads differ only in how many arguments, up to four, they forward.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Ellevo.Presentation
{
    public static class DispatcherObjectHelpers
    {
        /// <summary>
        /// With a null obj the conditional access yields a null int?, the pattern fails and the
        /// result is false, so InvokeOrPost then runs the action on the calling thread.
        /// </summary>
        public static bool IsInvokeRequired(this DispatcherObject obj)
            => obj?.Dispatcher.Thread.ManagedThreadId is int id
            && id != Thread.CurrentThread.ManagedThreadId;

        public static void InvokeOrPost(this DispatcherObject obj, Action action)
        {
            if (IsInvokeRequired(obj))
            {
                obj.Dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        public static void InvokeOrPost<T>(this DispatcherObject obj, Action<T> action, T arg)
        {
            if (IsInvokeRequired(obj))
            {
                // This BeginInvoke overload takes the argument as an object array entry, so
                // value-type arguments are boxed.
                obj.Dispatcher.BeginInvoke(action, arg);
            }
            else
            {
                action(arg);
            }
        }

        public static void InvokeOrPost<T1, T2>(this DispatcherObject obj, Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            if (IsInvokeRequired(obj))
            {
                obj.Dispatcher.BeginInvoke(action, arg1, arg2);
            }
            else
            {
                action(arg1, arg2);
            }
        }

        public static void InvokeOrPost<T1, T2, T3>(this DispatcherObject obj, Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            if (IsInvokeRequired(obj))
            {
                obj.Dispatcher.BeginInvoke(action, arg1, arg2, arg3);
            }
            else
            {
                action(arg1, arg2, arg3);
            }
        }

        public static void InvokeOrPost<T1, T2, T3, T4>(this DispatcherObject obj, Action<T1, T2, T3, T4> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (IsInvokeRequired(obj))
            {
                obj.Dispatcher.BeginInvoke(action, arg1, arg2, arg3, arg4);
            }
            else
            {
                action(arg1, arg2, arg3, arg4);
            }
        }
    }
}
