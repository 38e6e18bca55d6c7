namespace Storm.Ui
{
    /// <summary>
    /// State of one symbol's data upload.
    /// </summary>
    public enum UpdateStatus
    {
        Ready,
        FetchingKeyInfo,
        InProgress,
        Success,
        Unchanged,
        Uneditable,
        Cancelled,
        Error
    }
}
