using System;
using System.Threading;

namespace QuadeRex
{
    public static class SyncContextKeyHelpers
    {
        /// <summary>
        /// Runs the action at once when on the context, else posts it there.
        /// </summary>
        public static void InvokeOrPost( this SynchronizationContext context, Action action )
        {
            var key = SyncContextKey.Make( context );

            if ( key.IsPostRequired )
                key.Post( _ => action(), null );
            else
                action();
        }

        public static void ThrowIfNotInContext( SyncContextKey key, string message )
        {
            if ( !key.IsCurrentContext() )
                throw new InvalidOperationException( message );
        }

        /// <summary>
        /// Posts the callback to the context, or runs it at once when there is no context;
        /// a context that can no longer take work is ignored.
        /// </summary>
        public static void SafePost( this SynchronizationContext context, SendOrPostCallback callback, object state )
        {
            if ( context == null )
            {
                callback( state );
                return;
            }

            try
            {
                context.Post( callback, state );
            }
            catch ( InvalidOperationException )
            {
            }
        }

        public static void SafePost( this SynchronizationContext context, Action action ) =>
            context.SafePost( _ => action(), null );

        public static void SafePost<T1>( this SynchronizationContext context, Action<T1> action, T1 arg1 ) =>
            context.SafePost( _ => action( arg1 ), null );

        public static void SafePost<T1, T2>( this SynchronizationContext context, Action<T1, T2> action, T1 arg1, T2 arg2 ) =>
            context.SafePost( _ => action( arg1, arg2 ), null );

        public static void SafePost<T1, T2, T3>( this SynchronizationContext context, Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3 ) =>
            context.SafePost( _ => action( arg1, arg2, arg3 ), null );
    }
}
