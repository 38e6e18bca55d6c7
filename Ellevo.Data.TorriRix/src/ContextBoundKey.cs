using System;
using System.Collections.Generic;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// A key together with the synchronization context it was asked from: the same key asked from two contexts
    /// names two entries.
    /// </summary>
    internal readonly struct ContextBoundKey<TKey> : IEquatable<ContextBoundKey<TKey>>
    {
        public ContextBoundKey(TKey key, SyncContextKey context)
        {
            Key = key;
            Context = context;
        }

        public TKey Key { get; }

        public SyncContextKey Context { get; }

        public bool Equals(ContextBoundKey<TKey> other)
            => EqualityComparer<TKey>.Default.Equals(Key, other.Key) && Equals(Context, other.Context);

        public override bool Equals(object obj) => obj is ContextBoundKey<TKey> other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Key, Context);

        public override string ToString() => $"{Key}@{Context}";
    }

    internal static class ContextBoundKey
    {
        public static ContextBoundKey<TKey> Make<TKey>(TKey key) => new ContextBoundKey<TKey>(key, SyncContextKey.Current);
    }
}
