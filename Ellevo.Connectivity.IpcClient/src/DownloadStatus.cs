namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// State of a query's download: Waiting (not sent, or waiting for the connection), Synchronizing
    /// (sent), OK (done) or Error. The other names are those the HTTP client and the data layer use;
    /// the names of these four states are aliases of them (the awaiters take None and Ready as done),
    /// the rest are states of their own.
    /// </summary>
    public enum DownloadStatus
    {
        Waiting = 0,
        Synchronizing = 1,
        OK = 2,
        Error = 3,

        Pending = Waiting,
        Queued = Waiting,
        NotStarted = Waiting,
        NotInitialized = Waiting,

        Downloading = Synchronizing,
        Loading = Synchronizing,
        InProgress = Synchronizing,
        Running = Synchronizing,
        Sent = Synchronizing,

        Ready = OK,
        Idle = OK,
        None = OK,
        Ok = OK,
        Success = OK,
        Succeeded = OK,
        SuccessfullyCompleted = OK,
        Complete = OK,
        Completed = OK,
        Done = OK,
        Loaded = OK,

        Failed = Error,
        Faulted = Error,
        FailedWithServerError = Error,
        AbortedWithError = Error,
        UnrecoverableError = Error,

        ConnectionLost = Waiting,
        ConnectionError = 4,
        Connected,
        Disconnected,
        NotConnected,
        Active,
        Live,
        Subscribed,
        Unsubscribed,
        Incomplete,
        Interrupt,
        NoDownload,
        SearchingCache,
        Terminated,
        Unavailable
    }
}
