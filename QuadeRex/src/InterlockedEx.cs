/*
 * Applies a computed update to a shared int or reference without locking, retrying while other
 * threads interfere.
 */
using System.Threading;

namespace QuadeRex
{
    public static class InterlockedEx
    {
        public static TResult Execute<TResult, TArgument>( ref int target, TArgument argument, OutAction<TResult, TArgument> action )
        {
            for ( int initialValue = target, modifiedValue; ; )
            {
                // The action may run several times, once per attempt, and only the result from the
                // attempt whose swap succeeded is returned.
                modifiedValue = action( initialValue, argument, out var result );

                var realInitialValue = Interlocked.CompareExchange( ref target, modifiedValue, initialValue );

                if ( initialValue == realInitialValue )
                    return result;

                // Example: the target is read as 5 and the action returns 6, but another thread
                // stored 7; the swap fails and returns 7, and the next attempt computes from 7.
                initialValue = realInitialValue;
            }
        }

        public static TResult Execute<T, TResult, TArgument>( ref T target, TArgument argument, OutAction<T, TResult, TArgument> action ) where T : class
        {
            for ( var initialValue = target; ; )
            {
                var modifiedValue = action( initialValue, argument, out var result );

                var realInitialValue = Interlocked.CompareExchange( ref target, modifiedValue, initialValue );
                if ( initialValue == realInitialValue )
                    return result;

                initialValue = realInitialValue;
            }
        }
    }
}
