namespace Storm.SubscriptionManagers
{
    internal partial class CurveTableSubscriptionManager
    {
        private sealed partial class SubscriptionKey
        {
            public bool Equals(SubscriptionKey other)
            {
                return other is not null
                    && Symbol == other.Symbol
                    && OnDate == other.OnDate
                    && Equals(CurveVersion, other.CurveVersion)
                    && Equals(TenorsFilter, other.TenorsFilter);
            }
        }
    }
}
