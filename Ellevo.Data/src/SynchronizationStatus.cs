namespace Ellevo.Data
{
  public enum SynchronizationStatus
  {
    // Indicated that remote sync is in progress.
    // Note that ongoing Status == Synchronizing does not necessarily
    // mean that property values are unavailable. Some properties
    // may already have their data available while the Status is -
    // still Synchronizing. I.e. even if Synchronizing is ongoing,
    // application can start using data that has arrived. But the absence
    // of data cannot be interpreted as a confirmation of a fact.
    Synchronizing,
    // Indicates that all requested data was synchronized fully.
    // From now on it does not matter if data on the remote site
    // is changed or not, it will be promplty synchronizes and
    // the corresponding events ae to fire. So the full stamping stops
    // at this point.
    Stable,
    // This status indicates the fatal error of synchronization between
    // this client instance of IMarketDepthScope and the remote instance.
    //
    // Try to "Reconnect();" the IMarketDepthScope again.
    Error,
    // States of their own that callers tell apart from the three above.
    Idle,
    NotStarted,
    Unknown,
    UnStable,
    StableWithError,
    Incomplete,
    RecentlyUpdated,
    // Other names callers use for the three states above.
    None = Synchronizing, Loading = Synchronizing, Working = Synchronizing, Busy = Synchronizing, InProgress = Synchronizing,
    InProcess = Synchronizing, Processing = Synchronizing, Updating = Synchronizing, Pending = Synchronizing,
    Started = Synchronizing, Registered = Synchronizing, Activity = Synchronizing, Wait = Synchronizing,
    Final = UnStable, NotSynced = Synchronizing, NotSynchronized = Synchronizing,
    Uninitialized = Synchronizing, NotInitialized = NotStarted, Initial = NotStarted, Unsubscribed = Idle,
    Synchronized = Stable, Syncrhonized = Stable, Synced = Stable, InSync = Stable, UpToDate = Stable, Cached = Stable,
    Success = Stable, Succeeded = Stable, Successful = Stable, OK = Stable, Ok = Stable, Ready = Stable, Done = Stable,
    Loaded = Stable, Complete = Stable, Completed = Stable, FullyCompleted = Stable, Finished = Stable, Resolved = Stable,
    Available = Stable, Valid = Stable, Initialized = Stable, Fresh = Stable, Live = Stable, Active = Stable,
    Normal = Stable, Attained = Stable,
    Failed = Error, FailedWithError = Error, Faulted = Error, Erroneous = Error, DataError = Error, LoadingError = Error,
    Corrupted = Error, InvalidState = Error, InvalidRequest = Error, Rejected = Error, UnExpectedError = Error,
    OutOfSync = Error, Unavailable = Error,
    // Names callers give to the members above, and members of their own.
    Allowed = Stable,
    Updated = Stable,
    Heartbeat = Stable
  }
}
