/*
 * Builds one delegate per type argument, cached in a static field: for types assignable to
 * AtomicUpdatable it calls OnUpdated on the value; otherwise it does nothing.
 */
using System;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class AtomicUpdateableHelper<T>
    {
        public static readonly Action<T> CallOnUpdated;

        static AtomicUpdateableHelper()
        {
            if (typeof(AtomicUpdatable).IsAssignableFrom(typeof(T)))
            {
                var param = Expression.Parameter(typeof(T));
                CallOnUpdated = Expression.Lambda<Action<T>>(Expression.Call(param, typeof(AtomicUpdatable).GetMethod(nameof(AtomicUpdatable.OnUpdated))), param).Compile();
            }
            else
            {
                // A no-op delegate lets callers invoke CallOnUpdated for every T without a type
                // check.
                CallOnUpdated = x => { };
            }
        }
    }
}
