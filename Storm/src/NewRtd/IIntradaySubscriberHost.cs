using System;
using System.Collections.Generic;

namespace Storm.NewRtd
{
    /// <summary>
    /// A series that holds subscribers of type <typeparamref name="TSub"/> per reference date and field, and turns
    /// their values into updates.
    /// </summary>
    internal interface IIntradaySubscriberHost<TSub>
    {
        bool HasUsers { get; }

        RefDateTime Subscribe(RefDateTime refDate, IReadOnlyList<(string FieldName, SortedSet<TSub> Subscribers)> subscribers, bool isStatic);

        bool Unsubscribe(in TSub sub, RefDateTime refDate, string field);

        IAsyncEnumerable<T> TransformStaticSubscribersAsync<T>(Func<int, object, T> transformer, Func<int, Exception, T> errorTransformer);

        IAsyncEnumerable<T> TransformSubscribersAsync<T>(RefDateTime refDate, string field, TSub from, TSub to,
            Func<int, object, T> transformer, Func<int, Exception, T> errorTransformer, bool isStatic);
    }
}
