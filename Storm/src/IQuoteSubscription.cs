using System;

namespace Storm
{
    /// <summary>
    /// The live quote of one symbol, with the topics that show its fields.
    /// </summary>
    public interface IQuoteSubscription : IDisposable
    {
        bool HasSubscribers { get; }

        event RequestUpdateHandler Changed;

        void AddSubscription(RequestID id, string field);

        void RemoveSubscription(RequestID id, string field);

        UpdateValue GetFieldValue(string field);
    }
}
