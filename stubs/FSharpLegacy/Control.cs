// Stand-in for the early F# event API (one-argument IEvent, IEventModule.create, IDelegateEvent, IPrimitiveDelegateEvent, IEventModule.filter) used by the SOAP tool.
using Microsoft.FSharp.Core;

namespace Microsoft.FSharp.Control
{
    public interface IEvent<T>
    {
        void Add(FastFunc<T, Unit> callback);
    }

    public interface IPrimitiveDelegateEvent<D>
    {
        void AddHandler(D handler);
        void RemoveHandler(D handler);
    }

    public interface IDelegateEvent<D, A> : IEvent<A>, IPrimitiveDelegateEvent<D>
    {
    }

    public static class IEventModule
    {
        public static Tuple<FastFunc<T, Unit>, IEvent<T>> create<T>()
        {
            Event<T> evt = new Event<T>();
            return new Tuple<FastFunc<T, Unit>, IEvent<T>>(evt, evt);
        }

        public static IEvent<T> filter<T, E>(FastFunc<T, bool> predicate, E source) where E : IEvent<T>
        {
            return new FilteredEvent<T>(predicate, source);
        }

        private sealed class Event<T> : FastFunc<T, Unit>, IEvent<T>
        {
            private readonly System.Collections.Generic.List<FastFunc<T, Unit>> callbacks = new System.Collections.Generic.List<FastFunc<T, Unit>>();

            public void Add(FastFunc<T, Unit> callback)
            {
                lock (callbacks)
                {
                    callbacks.Add(callback);
                }
            }

            public override Unit Invoke(T arg)
            {
                FastFunc<T, Unit>[] current;
                lock (callbacks)
                {
                    current = callbacks.ToArray();
                }
                foreach (FastFunc<T, Unit> callback in current)
                {
                    callback.Invoke(arg);
                }
                return null;
            }
        }

        private sealed class FilteredEvent<T> : IEvent<T>
        {
            private readonly FastFunc<T, bool> predicate;
            private readonly IEvent<T> source;

            public FilteredEvent(FastFunc<T, bool> predicate, IEvent<T> source)
            {
                this.predicate = predicate;
                this.source = source;
            }

            public void Add(FastFunc<T, Unit> callback)
            {
                source.Add(new Forward(predicate, callback));
            }

            private sealed class Forward : FastFunc<T, Unit>
            {
                private readonly FastFunc<T, bool> predicate;
                private readonly FastFunc<T, Unit> callback;

                public Forward(FastFunc<T, bool> predicate, FastFunc<T, Unit> callback)
                {
                    this.predicate = predicate;
                    this.callback = callback;
                }

                public override Unit Invoke(T arg)
                {
                    return predicate.Invoke(arg) ? callback.Invoke(arg) : null;
                }
            }
        }
    }
}
