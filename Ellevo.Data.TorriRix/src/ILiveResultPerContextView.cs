namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The view a <see cref="LiveResultHubBase{TResult, TView, TQuery}"/> hands to one synchronization context; the hub updates it with each result.
    /// </summary>
    internal interface ILiveResultPerContextView<TResult>
    {
        void Update(TResult result, SynchronizationStatus status, string errorMessage, int? errorCode = null);
    }
}
