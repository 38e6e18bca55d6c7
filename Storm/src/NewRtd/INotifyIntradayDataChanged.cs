namespace Storm.NewRtd
{
    /// <summary>
    /// A series that calls handlers of type <typeparamref name="THandler"/> when its data changes.
    /// </summary>
    internal interface INotifyIntradayDataChanged<THandler>
    {
        void AddHandler(THandler handler);

        void RemoveHandler(THandler handler);
    }
}
