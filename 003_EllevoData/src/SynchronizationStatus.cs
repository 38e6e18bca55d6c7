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
    Error
  }
}
