using System;

namespace Storm.NewRtd
{
    /// <summary>
    /// Makes the subscribers of one kind of series from the arguments of a topic, and the updates from their values.
    /// </summary>
    internal interface ISubHelper<TSub, TArgs>
    {
        Func<int, object, (RequestID, UpdateValue)> ValueTransformer { get; }

        Func<int, Exception, (RequestID, UpdateValue)> ErrorTransformer { get; }

        TSub MakeSub(int topicId, TArgs args);

        RefDateTime GetReferenceDate(TArgs args);

        int GetId(TSub sub);

        (TSub from, TSub to) MakeBoundarySubs(int offsetFrom, int offsetTo, DateTime dateFrom, DateTime dateTo);
    }
}
