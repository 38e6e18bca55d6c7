/*
 * Builds row deserializers that read a single nullable DateTime key by its field id, optionally
 * passed through a normalizer, and supplies a comparer that reverses the default ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class LiveCollectionQueryHelpers
    {
        /// <summary>
        /// Each lambda becomes an expression tree that captures keyFid and any normalizer as
        /// closures; keyFid is also passed on as the only requested field.
        /// </summary>
        public static RowDeserializerType<DateTime?> CreateHistoricKeyDeserializer(string keyFid, Func<DateTime?, DateTime?> normalizerFunc = null)
        {
            if (normalizerFunc != null)
            {
                return CreateHistoricKeyDeserializer(
                    row => normalizerFunc(FieldCollectionExtensionMethods.DynamicField<DateTime?>(row, keyFid)),
                    keyFid);
            }
            return CreateHistoricKeyDeserializer(
                row => FieldCollectionExtensionMethods.DynamicField<DateTime?>(row, keyFid),
                keyFid);
        }

        private static RowDeserializerType<DateTime?> CreateHistoricKeyDeserializer(
            Expression<Func<KnownFields, DateTime?>> fieldSelectorExpression, string keyFid) =>
            TableDataDeserializer.CreateRowDeserializer(fieldSelectorExpression, new[] { keyFid });

        public class DescendingComparer<C> : IComparer<C>
        {
            public int Compare(C x, C y)
            {
                // Negating the default comparison reverses the order: Compare(1, 2) becomes
                // positive, so 2 sorts before 1.
                return Comparer<C>.Default.Compare(x, y) * -1;
            }
        }
    }
}
