using System;
using System.Collections.Generic;
using System.Reflection;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Finds the <see cref="FieldValue"/> reader for a field's CLR type: the direct one takes no
    /// argument, the indexed one takes <c>(int index, ref bool hasMore)</c> and walks vectors.
    /// </summary>
    internal static class FieldValueExtractor
    {
        private static readonly Dictionary<Type, string> __readers = new Dictionary<Type, string>
        {
            { typeof(double?), nameof(FieldValue.ToDouble) },
            { typeof(int?), nameof(FieldValue.ToInt) },
            { typeof(long?), nameof(FieldValue.ToInt64) },
            { typeof(short?), nameof(FieldValue.ToInt16) },
            { typeof(uint?), nameof(FieldValue.ToUInt32) },
            { typeof(bool?), nameof(FieldValue.ToBoolean) },
            { typeof(string), nameof(FieldValue.ToStringValue) },
            { typeof(Date?), nameof(FieldValue.ToDate) },
            { typeof(DateTime?), nameof(FieldValue.ToDateTime) },
            { typeof(TimeOfDay?), nameof(FieldValue.ToTimeOfDay) },
            { typeof(AnnualDate?), nameof(FieldValue.ToAnnualDate) },
            { typeof(PriceBaseCode?), nameof(FieldValue.ToPriceCode) },
            { typeof(double), nameof(FieldValue.ToDoubleDirect) },
            { typeof(int), nameof(FieldValue.ToIntDirect) },
            { typeof(long), nameof(FieldValue.ToInt64Direct) },
            { typeof(short), nameof(FieldValue.ToInt16Direct) },
            { typeof(uint), nameof(FieldValue.ToUInt32Direct) },
            { typeof(Date), nameof(FieldValue.ToDateDirect) },
            { typeof(DateTime), nameof(FieldValue.ToDateTimeDirect) },
            { typeof(TimeOfDay), nameof(FieldValue.ToTimeOfDayDirect) },
            { typeof(AnnualDate), nameof(FieldValue.ToAnnualDateDirect) },
            { typeof(byte[]), nameof(FieldValue.ToBlob) },
            { typeof(string[]), nameof(FieldValue.ToStringArray) },
            { typeof(DateTime[]), nameof(FieldValue.ToDateTimeArray) },
            { typeof(Date?[]), nameof(FieldValue.ToNullableDateArray) },
            { typeof(FieldValue), nameof(FieldValue.ToFieldValue) },
        };

        private static readonly Type[] __indexedParameters = { typeof(int), typeof(bool).MakeByRefType() };

        public static bool TryGetDirectAccess(Type type, out MethodInfo method)
        {
            method = __readers.TryGetValue(type, out var name)
                ? typeof(FieldValue).GetMethod(name, Type.EmptyTypes)
                : null;
            return method != null && method.ReturnType == type;
        }

        public static bool TryGetIndexedAccess(Type type, out MethodInfo method)
        {
            method = __readers.TryGetValue(type, out var name)
                ? typeof(FieldValue).GetMethod(name, __indexedParameters)
                : null;
            return method != null && method.ReturnType == type;
        }

        public static bool HasIndexedAccess(Type type) => TryGetIndexedAccess(type, out _);

        public static MethodInfo GetDirectAccess(Type type)
            => TryGetDirectAccess(type, out var method) ? method : throw new NotSupportedException($"No field value reader for {type}.");

        public static MethodInfo GetIndexedAccess(Type type)
            => TryGetIndexedAccess(type, out var method) ? method : throw new NotSupportedException($"No indexed field value reader for {type}.");
    }
}
