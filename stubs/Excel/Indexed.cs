// Stand-in for the Excel object model: the parameterised properties of the interop (Range.Offset[r, c], Range.Address[...], Worksheet.Range[a, b], Application.International[i]).
using System;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Indexed<T>
    {
        private readonly Func<object[], T> _get;

        public Indexed(Func<object[], T> get)
        {
            _get = get;
        }

        public T this[object a = null, object b = null, object c = null, object d = null, object e = null]
            => _get(new[] { a, b, c, d, e });

        public static implicit operator T(Indexed<T> property) => property._get(new object[5]);

        public override string ToString() => _get(new object[5])?.ToString();

        internal static bool IsMissing(object value) => value == null || value == Type.Missing;
    }
}
