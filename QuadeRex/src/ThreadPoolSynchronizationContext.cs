using System;
using System.Collections.Generic;
using System.Threading;

namespace QuadeRex
{
    /// <summary>
    /// A synchronization context that runs its work items on the thread pool, one at a time and in order.
    /// </summary>
    public class ThreadPoolSynchronizationContext : SynchronizationContext
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private bool _running;

        /// <summary>
        /// Makes a new context current on this thread until the result is disposed of.
        /// </summary>
        public static IDisposable Install()
        {
            var previous = Current;
            SetSynchronizationContext( new ThreadPoolSynchronizationContext() );
            return new Restorer( previous );
        }

        public void Enqueue( Action action )
        {
            if ( action == null )
                throw new ArgumentNullException( nameof( action ) );

            lock ( _queue )
            {
                _queue.Enqueue( action );
                if ( _running )
                    return;

                _running = true;
            }

            ThreadPool.QueueUserWorkItem( _ => Drain() );
        }

        /// <summary>
        /// Runs the action at once on this thread when no other work of this context is running (or when called from it);
        /// returns false, without running it, otherwise.
        /// </summary>
        public bool TryExecuteSynchronously( Action action )
        {
            if ( ReferenceEquals( Current, this ) )
            {
                action();
                return true;
            }

            lock ( _queue )
            {
                if ( _running )
                    return false;

                _running = true;
            }

            try
            {
                Run( action );
            }
            finally
            {
                ContinueOrStop();
            }

            return true;
        }

        public override void Post( SendOrPostCallback d, object state )
        {
            Enqueue( () => d( state ) );
        }

        public override void Send( SendOrPostCallback d, object state )
        {
            if ( TryExecuteSynchronously( () => d( state ) ) )
                return;

            using ( var done = new ManualResetEventSlim() )
            {
                Enqueue( () =>
                {
                    try
                    {
                        d( state );
                    }
                    finally
                    {
                        done.Set();
                    }
                } );
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        private void Drain()
        {
            for ( ;; )
            {
                Action action;
                lock ( _queue )
                {
                    if ( _queue.Count == 0 )
                    {
                        _running = false;
                        return;
                    }

                    action = _queue.Dequeue();
                }

                try
                {
                    Run( action );
                }
                catch ( Exception ex )
                {
                    System.Diagnostics.Trace.TraceError( "Unhandled exception in a thread pool synchronization context: " + ex );
                }
            }
        }

        private void ContinueOrStop()
        {
            lock ( _queue )
            {
                if ( _queue.Count == 0 )
                {
                    _running = false;
                    return;
                }
            }

            ThreadPool.QueueUserWorkItem( _ => Drain() );
        }

        private void Run( Action action )
        {
            var previous = Current;
            SetSynchronizationContext( this );
            try
            {
                action();
            }
            finally
            {
                SetSynchronizationContext( previous );
            }
        }

        private sealed class Restorer : IDisposable
        {
            private readonly SynchronizationContext _previous;

            public Restorer( SynchronizationContext previous )
            {
                _previous = previous;
            }

            public void Dispose()
            {
                SetSynchronizationContext( _previous );
            }
        }
    }
}
