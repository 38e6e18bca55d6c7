/*
 * Holds the stored value and the only constructor that sets HasValue; the debugger shows each
 * optional through ToDebugString.
 */
using System;
using System.Diagnostics;

namespace Storm.NewRtd
{
    [DebuggerDisplay("Optional<{typeof(T).Name}>: {ToDebugString()}")]
    public readonly partial struct Optional<T> : IEquatable<Optional<T>>
    {
        private readonly T _value;
        public Optional(T value)
        {
            _value = value;
            HasValue = true;
        }
    }
}
