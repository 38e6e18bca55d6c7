/*
 * Turns any SynchronizationContext into a key that can be compared and hashed, so that contexts
 * reaching the same target count as equal. Make and Current both go through MakeInternal, which
 * picks a subclass. A WPF dispatcher context becomes a key compared by its Dispatcher, any other
 * context becomes a key compared by reference, and a null context maps to one shared
 * posting-thread key. The SynchronizationContext members forward to RealContext, except in the
 * posting-thread key. That key is its own real context and runs callbacks on a background thread
 * that starts on demand, drains a locked queue in batches and exits after an idle wait.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using System.Collections.Generic;
using QuadeRex.Reflection;

namespace QuadeRex
{
    public abstract class SyncContextKey : SynchronizationContext, IEquatable<SyncContextKey>
    {
        /// <summary>
        /// Synchronization context is equal to context passed to Make.
        /// </summary>
        public abstract SynchronizationContext RealContext { get; }
        /// <summary>
        /// Posting is required instead of direct invocation of synchronization callback.
        /// </summary>
        public abstract bool IsPostRequired { get; }

        /// <returns>
        /// Is current thead is posting thread.
        /// </returns>
        public abstract bool IsCurrentContext();

        /// <summary>
        /// Each subclass defines its own equality; Equals(object), the static Equals and both
        /// operators all end here.
        /// </summary>
        public abstract bool Equals(SyncContextKey other);

        /// <summary>
        /// Order matters here. An existing key is returned unchanged, so a key never wraps another
        /// key. MakeDispatcherKey returns null for a null context, so null falls through to the
        /// shared posting-thread key.
        /// </summary>
        private static SyncContextKey MakeInternal(SynchronizationContext context)
        {
            if (context is SyncContextKey key)
            {
                return key;
            }
            else if (MakeDispatcherKey(context) is SyncContextKey dispatcherKey)
            {
                return dispatcherKey;
            }
            else if (context == null)
            {
                return PostingThreadContext; // Default context: posting thread.
            }
            else
            {
                return new PlainSyncContextKey(context);
            }
        }

        /// <summary>
        /// Set once WindowsBase fails to load; after that every dispatcher check is skipped and
        /// returns null.
        /// </summary>
        private static bool __wpfMissing;

        // A missing WPF (WindowsBase) means that no context is a dispatcher context.
        private static SyncContextKey MakeDispatcherKey(SynchronizationContext context)
        {
            if (context == null || __wpfMissing)
                return null;
            try
            {
                return MakeDispatcherKeyWpf(context);
            }
            catch (FileNotFoundException)
            {
                __wpfMissing = true;
                return null;
            }
        }

        /// <summary>
        /// Kept separate and never inlined so that DispatcherSynchronizationContext is resolved
        /// only when this method is compiled. A missing assembly then surfaces as
        /// FileNotFoundException at the call inside MakeDispatcherKey's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SyncContextKey MakeDispatcherKeyWpf(SynchronizationContext context)
            => context is DispatcherSynchronizationContext dispatcherContext ? new DispatcherSyncContextKey(dispatcherContext) : null;

        /// <summary>
        /// Posting thread context.
        /// </summary>
        internal static SyncContextKey PostingThreadContext { get; } = new PostingThreadSyncContextKey();

        /// <summary>
        /// Rejects null, so among the public entry points only Current can yield the posting-thread
        /// key.
        /// </summary>
        public static SyncContextKey Make(SynchronizationContext context)
        {
            return MakeInternal(context ?? throw new ArgumentNullException(nameof(context)));
        }

        /// <summary>
        /// With no context installed on the calling thread, this returns the shared
        /// PostingThreadContext.
        /// </summary>
        public static SyncContextKey Current => MakeInternal(SynchronizationContext.Current);

        #region SynchronizationContext members

        public override void Post(SendOrPostCallback callback, object state)
        {
            RealContext.Post(callback, state);
        }

        public override void Send(SendOrPostCallback callback, object state)
        {
            RealContext.Send(callback, state);
        }

        /// <summary>
        /// If the real context copies to itself, this key is returned, which keeps identity.
        /// Otherwise the copy is wrapped again; a copied dispatcher context still yields a key
        /// equal to this one, since equality goes by Dispatcher.
        /// </summary>
        public override SynchronizationContext CreateCopy()
        {
            var copy = RealContext.CreateCopy();
            if (RealContext == copy)
                return this;
            else
                return MakeInternal(copy);
        }

        protected virtual bool GetIsWaitNotificationRequired()
            => RealContext?.IsWaitNotificationRequired() ?? false;

        /// <summary>
        /// The base IsWaitNotificationRequired is not virtual, so this hides it. Calls made through
        /// a SynchronizationContext reference still reach the base method, not this one.
        /// </summary>
        public new bool IsWaitNotificationRequired() => GetIsWaitNotificationRequired();

        public override void OperationStarted()
        {
            RealContext?.OperationStarted();
        }

        public override void OperationCompleted()
        {
            RealContext?.OperationCompleted();
        }

        public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            return RealContext.Wait(waitHandles, waitAll, millisecondsTimeout);
        } 

        #endregion SynchronizationContext members

        #region SyncContextKey members

        #region Equals/GetHashCode/==

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) ||
                obj is SyncContextKey other && Equals(other);
        }

        /// <summary>
        /// The casts to object keep the null check from calling operator ==, which would recurse
        /// back here. Two nulls are equal, and one null is unequal.
        /// </summary>
        public static bool Equals(SyncContextKey x, SyncContextKey y)
        {
            if ((object)x == null)
                return (object)y == null;
            return x.Equals(y);
        }

        /// <summary>
        /// Keys compared by reference to RealContext hash by it too; the dispatcher key overrides
        /// this to hash by Dispatcher, so that equal keys share a hash.
        /// </summary>
        public override int GetHashCode()
            => RealContext?.GetHashCode() ?? 0;

        public static bool operator ==(SyncContextKey x, SyncContextKey y)
            => Equals(x, y);
        public static bool operator !=(SyncContextKey x, SyncContextKey y)
            => !Equals(x, y);

        #endregion Equals/GetHashCode/==

        #endregion SyncContextKey members

        #region Instances

        public sealed class DispatcherSyncContextKey : SyncContextKey
        {
            /// <summary>
            /// Reads the private _dispatcher field through reflection; it stays null if building
            /// the reader throws, and GetDispatcher then falls back.
            /// </summary>
            private static readonly Func<DispatcherSynchronizationContext, Dispatcher> __dispatcherReader;

            static DispatcherSyncContextKey()
            {
                try
                {
                    __dispatcherReader = MemberValueExtractor
                        .GetFieldReader<DispatcherSynchronizationContext, Dispatcher>(
                            "_dispatcher", BindingFlags.Instance | BindingFlags.NonPublic
                        );
                }
                catch
                {
                    __dispatcherReader = null;
                }
            }

            internal DispatcherSyncContextKey(DispatcherSynchronizationContext context)
            {
                RealContext = context;
                Dispatcher = GetDispatcher(context);
            }

            /// <summary>
            /// The fallback works only when the context is current on the calling thread, because
            /// Dispatcher.CurrentDispatcher belongs to the calling thread. For any other thread it
            /// throws instead of returning a wrong dispatcher.
            /// </summary>
            private static Dispatcher GetDispatcher(DispatcherSynchronizationContext context)
            {
                var readerCopy = __dispatcherReader;
                if (readerCopy != null)
                    return readerCopy(context);
                else if (ReferenceEquals(SynchronizationContext.Current, context))
                    return Dispatcher.CurrentDispatcher;
                else
                    throw new InvalidOperationException("Unable to extract Dispatcher for DispatcherSyncContextKey.");
            }

            public Dispatcher Dispatcher { get; }
            public override bool IsPostRequired => !IsCurrentContext();

            /// <summary>
            /// Distinct DispatcherSynchronizationContext instances on the same Dispatcher count as
            /// current. Without the reader, GetDispatcher still succeeds here, because dsc is the
            /// current context.
            /// </summary>
            public override bool IsCurrentContext()
            {
                var current = SynchronizationContext.Current;
                if (ReferenceEquals(this, current) || ReferenceEquals(RealContext, current))
                    return true;
                if (!(current is DispatcherSynchronizationContext dsc))
                    return false;
                return ReferenceEquals(Dispatcher, GetDispatcher(dsc));
            }

            /// <summary>
            /// Two keys built from different context instances on the same UI thread are equal,
            /// since only the Dispatcher is compared.
            /// </summary>
            public override bool Equals(SyncContextKey other)
            {
                return ReferenceEquals(this, other) ||
                    other is DispatcherSyncContextKey otherDispatcherSCK &&
                    ReferenceEquals(Dispatcher, otherDispatcherSCK.Dispatcher);
            }

            public override int GetHashCode()
                => Dispatcher?.GetHashCode() ?? 0;

            public override SynchronizationContext RealContext { get; }
        }

        /// <summary>
        /// Equality is by reference to the wrapped context, so two wrappers of one context are
        /// equal keys.
        /// </summary>
        private sealed class PlainSyncContextKey : SyncContextKey
        {
            internal PlainSyncContextKey(SynchronizationContext context)
            {
                RealContext = context;
            }

            public override SynchronizationContext RealContext { get; }
            public override bool IsPostRequired => !IsCurrentContext();
            public override bool IsCurrentContext()
            {
                var current = SynchronizationContext.Current;
                return ReferenceEquals(this, current) || ReferenceEquals(RealContext, current);
            }

            public override bool Equals(SyncContextKey other)
            {
                return ReferenceEquals(this, other) ||
                    other is PlainSyncContextKey otherPlainSCK &&
                    ReferenceEquals(RealContext, otherPlainSCK.RealContext);
            }
        }

        /// <summary>
        /// A single instance, PostingThreadContext, exists. Its RealContext is itself, so every
        /// forwarding base member is overridden here to avoid calling back into itself.
        /// </summary>
        private sealed class PostingThreadSyncContextKey : SyncContextKey
        {
            private readonly PostingThread _postingThread;

            internal PostingThreadSyncContextKey()
            {
                _postingThread = new PostingThread(this);
            }

            public override SynchronizationContext RealContext => this;
            public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
            /// <summary>
            /// False only on the posting thread, because the worker installs this key as that
            /// thread's current context.
            /// </summary>
            public override bool IsPostRequired => !ReferenceEquals(this, SynchronizationContext.Current);

            public override bool IsCurrentContext() => ReferenceEquals(this, SynchronizationContext.Current);

            public override void Post(SendOrPostCallback callback, object state)
            {
                _postingThread.Post(callback, state);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                _postingThread.Send(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            protected override bool GetIsWaitNotificationRequired() => false;

            // The key is its own real context: the base would call itself.
            public override void OperationStarted() { }

            public override void OperationCompleted() { }

            /// <summary>
            /// Uses the static WaitHelper, because the base Wait would forward to RealContext,
            /// which is this object.
            /// </summary>
            public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
            {
                if (waitHandles == null) throw new ArgumentNullException(nameof(waitHandles));
                return SynchronizationContext.WaitHelper(waitHandles, waitAll, millisecondsTimeout);
            }

            public override bool Equals(SyncContextKey other) => ReferenceEquals(this, other);
        }

        private sealed class PostingThread
        {
            private readonly SynchronizationContext _context;
            private Thread _thread;
            private readonly object _lock = new object();
            /// <summary>
            /// Guarded by _lock; the worker swaps this list with its own batch list, so Post always
            /// appends to whichever list is current.
            /// </summary>
            private List<(SendOrPostCallback action, object state)> _queue = new List<(SendOrPostCallback, object)>();

            public PostingThread(SynchronizationContext context)
            {
                _context = context;
            }

            /// <summary>
            /// The thread is started lazily under the same lock in which the worker clears _thread
            /// on exit. A post arriving after that exit therefore starts a new thread instead of
            /// being left in the queue. Pulse wakes a worker blocked in its idle wait.
            /// </summary>
            public void Post(SendOrPostCallback action, object state)
            {
                lock (_lock)
                {
                    _queue.Add((action, state));
                    if (_thread == null)
                    {
                        _thread = new Thread(PostingThreadWorker)
                        {
                            IsBackground = true,
                        };
                        _thread.Start();
                    }
                    Monitor.Pulse(_lock);
                }
            }

            /// <summary>
            /// When called on the posting thread itself, the action runs inline, because posting
            /// and then waiting would block the only thread able to run it.
            /// </summary>
            public void Send(SendOrPostCallback action, object state)
            {
                if (action == null) throw new ArgumentNullException(nameof(action));
                if (ReferenceEquals(Thread.CurrentThread, _thread))
                {
                    action(state);
                    return;
                }

#pragma warning disable IDE0067
                using (var waitHandle = new ManualResetEventSlim())
                {
                    Post(callbackState =>
                    {
                        try
                        {
                            action(callbackState);
                        }
                        finally
                        {
                            // Set in finally so that the waiting caller is released even if the
                            // action throws.
                            waitHandle.Set();
                        }
                    }, state);

                    // After 10000 ms only a warning is traced, and the wait then continues with no
                    // limit, so Send returns only once the action has finished.
                    const int waitingTimeout = 10000;
                    if (!waitHandle.Wait(waitingTimeout))
                    {
                        Trace.TraceWarning($"{nameof(PostingThreadSyncContextKey)}: Waiting on callback to execute on Posting thread for more than {waitingTimeout}ms.");
                        waitHandle.Wait();
                    }
                }
#pragma warning restore IDE0067
            }

            private void PostingThreadWorker()
            {
                // Installing the key as the current context makes IsCurrentContext true for
                // callbacks running here.
                SynchronizationContext.SetSynchronizationContext(_context);
                var batch = new List<(SendOrPostCallback, object state)>();
                while (true)
                {
                    batch.Clear();

                    lock (_lock)
                    {
                        // An empty queue waits up to 20000 ms; a Pulse from Post ends the wait
                        // early.
                        if (_queue.Count == 0)
                            Monitor.Wait(_lock, 20000);
                        // Still empty after the wait means the thread is idle. Clearing _thread
                        // under the lock lets the next Post start a fresh worker.
                        if (_queue.Count <= 0)
                        {
                            _thread = null;
                            break;
                        }
                        // The swap hands the filled list to this loop and gives Post the cleared
                        // one. Callbacks then run outside the lock while new posts keep
                        // accumulating.
                        var newBatch = _queue;
                        _queue = batch;
                        batch = newBatch;
                    }

                    for (var i = 0; i < batch.Count; i++)
                    {
                        // A callback may install another context, so this key is installed again
                        // before each callback in the batch.
                        if (!ReferenceEquals(_context, SynchronizationContext.Current))
                            SynchronizationContext.SetSynchronizationContext(_context);
                        var (action, state) = batch[i];
                        action(state);
                    }
                }
            }
        }

        #endregion Instances
    }
}
