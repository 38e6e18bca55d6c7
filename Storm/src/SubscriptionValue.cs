/*
 * Pairs a request ID with an update value; both fields are readonly.
 */
namespace Storm
{
    public struct SubscriptionValue
    {
        public readonly RequestID ID;
        public readonly UpdateValue Value;

        public SubscriptionValue(RequestID id, UpdateValue val)
        {
            ID = id;
            Value = val;
        }
    }
}
