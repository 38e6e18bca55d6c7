/*
 * Declares the two-way iterator contract and small helpers for Optional and FieldValue wrappers.
 */
using System;
using Storm.DataSource.Options;

namespace Storm.NewRtd
{
    public interface IIterator<T>
    {
        Optional<T> Current { get; }

        Optional<T> Next();

        Optional<T> PeekNext();

        Optional<T> PeekPrevious();

        Optional<T> Previous();
    }

    public static class AsyncIteratorUtil
    {
        public static T GetOrThrowInvalidException<T>(T? val)
            where T : struct
        {
            // An empty input goes to the throw helper before val.Value is read.
            if (!val.HasValue)
            {
                QuadeRex.Diagnostics.ExceptionHelpers.ThrowInvalidOperation();
            }

            return val.Value;
        }

        public static FieldValue<T> ReplaceDate<T>(in FieldValue<T> fieldValue, DateTime date)
        {
            // Builds a new FieldValue from the given date and the input's Value, leaving the input
            // untouched.
            return new FieldValue<T>(date, fieldValue.Value);
        }

        public static Optional<T> Transform<T>(in Optional<FieldValue<T>> fieldValue)
        {
            // The date is dropped: a present FieldValue yields an Optional of its Value, while an
            // empty one maps to the shared empty instance.
            if (!fieldValue.HasValue)
            {
                return EmptyOptional<T>.Instance;
            }

            return new Optional<T>(fieldValue.Value.Value);
        }
    }
}
