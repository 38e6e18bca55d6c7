/*
 * A struct key that combines a source id with a RequestKey; two keys are equal only when both
 * parts match.
 */
using System;

using QuadeRex;

namespace Storm.NewRtd
{
    internal readonly struct ResourceKey : IEquatable<ResourceKey>
    {
        public ResourceKey(int source, RequestKey key)
        {
            this.SourceId = source;
            this.Key = key;
        }

        public int SourceId { get; }
        public RequestKey Key { get; }

        /// <summary>
        /// Mixes both parts' hashes, so keys that are equal also hash equally.
        /// </summary>
        public override int GetHashCode()
            => HashCodeUtils.Combine(this.SourceId.GetHashCode(), this.Key.GetHashCode());

        /// <summary>
        /// Null or any object that is not a ResourceKey compares unequal.
        /// </summary>
        public override bool Equals(object? obj)
            => obj is ResourceKey key && this.Equals(in key);

        public bool Equals(ResourceKey other)
            => this.Equals(in other);

        /// <summary>
        /// Both other Equals overloads route here.
        /// </summary>
        public bool Equals(in ResourceKey other)
        {
            return this.SourceId == other.SourceId &&
                   this.Key.Equals(other.Key);
        }
    }
}
