using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
    /// <summary>
    /// An immutable stack: each node holds a value and the node under it. Enumerates from the top down.
    /// </summary>
    public sealed class LinkedStackNode<T> : IEnumerable<T>
    {
        private readonly T _value;
        private readonly LinkedStackNode<T> _next;

        public LinkedStackNode(T value)
            : this(value, null)
        {
        }

        private LinkedStackNode(T value, LinkedStackNode<T> next)
        {
            _value = value;
            _next = next;
        }

        /// <summary>
        /// A new top node holding the value, with this stack under it.
        /// </summary>
        public LinkedStackNode<T> Push(T value) => new LinkedStackNode<T>(value, this);

        public IEnumerator<T> GetEnumerator()
        {
            for (var node = this; node != null; node = node._next)
                yield return node._value;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class LinkedStackNodeExtensions
    {
        /// <summary>
        /// Pushes the value on the stack, or starts a stack when there is none.
        /// </summary>
        public static LinkedStackNode<T> PushOrCreate<T>(this LinkedStackNode<T> node, T value) =>
            node?.Push(value) ?? new LinkedStackNode<T>(value);
    }
}
