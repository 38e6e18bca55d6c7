using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A one-shot query whose rows are projected by <c>Select</c>.
    /// </summary>
    public interface IAsyncQuery<T> : IWithConditionString
    {
        IAsyncQueryResult<R> Select<R>(Expression<Func<T, R>> selector);

        IAsyncQueryResult<FieldValues> Select(IEnumerable<CustomField> fields, string dateTimeKey = null,
            Func<DateTime?, DateTime?> keyValueNormalizer = null);
    }
}
