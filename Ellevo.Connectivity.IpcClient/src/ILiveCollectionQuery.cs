using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A subscription query whose rows are projected by <c>Select</c>.
    /// </summary>
    public interface ILiveCollectionQuery<T>
    {
        ILiveCollectionQueryResult<R> Select<R>(Expression<Func<T, R>> selector);

        ILiveCollectionQueryResult<FieldValues> Select(IEnumerable<CustomField> fields, string dateTimeKey = null,
            Func<DateTime?, DateTime?> keyValueNormalizer = null, bool ensureUniqueKeyDates = false);

        ILiveCollectionQueryResult<FieldValues> SelectOrderedByKey(IEnumerable<CustomField> fields, string dateTimeKey,
            IComparer<DateTime?> keyValueComparer = null, Func<DateTime?, DateTime?> keyValueNormalizer = null);
    }
}
