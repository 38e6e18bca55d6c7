/*
 * Shared iterator with no elements. Construction is private and Instance is the single object, so
 * every member returns the same EmptyOptional<T> instance. Moving or peeking in either direction
 * never yields a value.
 */
using Storm.DataSource.Options;

namespace Storm.NewRtd
{
    public sealed class EmptyIterator<T> : IIterator<T>
    {
        private EmptyIterator()
        {
        }

        public static EmptyIterator<T> Instance { get; } = new EmptyIterator<T>();

        public Optional<T> Current => EmptyOptional<T>.Instance;

        public Optional<T> Next()
        {
            return EmptyOptional<T>.Instance;
        }

        public Optional<T> PeekNext()
        {
            return EmptyOptional<T>.Instance;
        }

        public Optional<T> PeekPrevious()
        {
            return EmptyOptional<T>.Instance;
        }

        public Optional<T> Previous()
        {
            return EmptyOptional<T>.Instance;
        }
    }
}
