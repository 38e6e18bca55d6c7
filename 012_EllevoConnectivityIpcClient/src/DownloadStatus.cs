namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// State of a query's download. The IPC queries go Waiting, Synchronizing, then OK or Error; the
    /// other names are those the HTTP client and the data layer report.
    /// </summary>
    public enum DownloadStatus
    {
        Waiting = 0,
        Synchronizing,
        OK,
        Error,
        Ready,
        None,
        // HTTP client
        Idle,
        InProgress,
        ConnectionLost,
        // data layer
        AbortedWithError,
        Active,
        Complete,
        Completed,
        Connected,
        ConnectionError,
        Disconnected,
        Done,
        Downloading,
        Failed,
        FailedWithServerError,
        Faulted,
        Incomplete,
        Interrupt,
        Live,
        Loaded,
        Loading,
        NoDownload,
        NotConnected,
        NotInitialized,
        NotStarted,
        Ok,
        Pending,
        Queued,
        Running,
        SearchingCache,
        Sent,
        Subscribed,
        Succeeded,
        Success,
        SuccessfullyCompleted,
        Terminated,
        Unavailable,
        UnrecoverableError,
        Unsubscribed
    }
}
