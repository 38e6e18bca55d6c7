/*
 * Number is a placeholder whose operators and implicit conversions let C# lambdas over numbers
 * type-check. Each of them throws InvalidOperationException if run, so such lambdas work only as
 * expression trees rewritten to a concrete type. Zero<T> caches a zero for value and nullable
 * value types.
 */
using System;

namespace Storm.NewRtd
{
    public abstract class Number
    {
        public static Number operator +(Number a, Number b)
        {
            Throw();
            return default!;
        }

        public static Number operator -(Number a, Number b)
        {
            Throw();
            return default!;
        }

        public static Number operator /(Number a, Number b)
        {
            Throw();
            return default!;
        }

        public static Number operator *(Number a, Number b)
        {
            Throw();
            return default!;
        }

        /// <summary>
        /// A literal such as 0 appears in the tree as a Convert to Number, which Visitor turns into
        /// a Convert to the target type.
        /// </summary>
        public static implicit operator Number(int i)
        {
            Throw();
            return default!;
        }

        public static implicit operator Number(double i)
        {
            Throw();
            return default!;
        }

        public static implicit operator Number(long l)
        {
            Throw();
            return default!;
        }

        public static bool operator <(Number a, Number b)
        {
            throw new InvalidOperationException();
        }

        public static bool operator >(Number a, Number b)
        {
            throw new InvalidOperationException();
        }

        private static Number Throw()
        {
            throw new InvalidOperationException();
        }
    }

    internal static class Zero<T>
    {
        public static T Value { get; } = Init();

        private static T Init()
        {
            // GetUnderlyingType is null unless T is Nullable<>. So Zero<double?> is a boxed 0.0
            // unboxed into a non-null double?, Zero<double> falls through to default 0.0, and
            // reference types get null.
            var type = Nullable.GetUnderlyingType(typeof(T));

            if (type?.IsValueType is true)
            {
                return (T)Activator.CreateInstance(type, nonPublic: true);
            }

            return default!;
        }
    }
}
