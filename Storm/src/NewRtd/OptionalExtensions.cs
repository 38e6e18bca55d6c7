/*
 * Extension helpers that link optionals with awaited tasks, nullable structs and update values.
 */
using System;
using System.Threading.Tasks;

namespace Storm.NewRtd
{
    public static class OptionalExtensions
    {
        public static async ValueTask<Optional<R>> Select<T, R>(this ValueTask<Optional<T>> task, Func<T, R> selector)
            => (await task).Select(selector);

        public static Optional<R> Combine<T1, T2, R>(this Optional<T1> val1, Optional<T2> val2, Func<T1, T2, R> combine)
        {
            // Calls combine only when both inputs hold values; if either is empty the result is
            // empty, and combine's result becomes a value through the implicit conversion.
            if (val1.HasValue && val2.HasValue)
                return combine(val1.Value, val2.Value);
            return EmptyOptional<R>.Instance;
        }

        public static UpdateValue AsUpdateValue<T>(this Optional<T> optional)
        {
            // An empty optional maps to UpdateValues.Empty; otherwise the value is wrapped in a
            // new UpdateValue.
            if (!optional.HasValue)
                return UpdateValues.Empty;

            return new UpdateValue(optional.Value);
        }

        public static Optional<T> AsOptional<T>(this T? nullable) where T : struct
        {
            // A null nullable becomes empty rather than a wrapped value.
            if (nullable.HasValue)
                return new Optional<T>(nullable.Value);
            return EmptyOptional<T>.Instance;
        }
    }
}
