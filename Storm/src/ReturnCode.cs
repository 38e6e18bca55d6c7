namespace Storm
{
    /// <summary>
    /// State of a value sent back for an RTD topic.
    /// </summary>
    public enum ReturnCode
    {
        Ok,
        InitialUpdate,
        WaitingForData,
        Empty,
        OutOfBounds,
        Error,
    }
}
