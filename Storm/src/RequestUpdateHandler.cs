namespace Storm
{
    /// <summary>
    /// A new value for one RTD topic.
    /// </summary>
    public delegate void RequestUpdateHandler(RequestID requestId, in UpdateValue value);
}
