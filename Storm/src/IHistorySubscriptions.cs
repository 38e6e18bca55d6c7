namespace Storm
{
    /// <summary>
    /// The subscriptions on the bars of one history storage, whatever their bar type.
    /// </summary>
    internal interface IHistorySubscriptions
    {
    }
}
