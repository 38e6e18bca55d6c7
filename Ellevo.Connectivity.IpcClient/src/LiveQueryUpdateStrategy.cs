namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// How the rows of an update message are applied to a subscription's rows.
    /// </summary>
    public enum LiveQueryUpdateStrategy
    {
        /// <summary>Rows replace the rows of the same key; new keys are added.</summary>
        UpdateExisting = 0,
        /// <summary>Each message replaces the whole result.</summary>
        Overwrite,
        /// <summary>Only the latest row is kept.</summary>
        Peek,
        /// <summary>A message marked as key frame replaces the result, the others update it.</summary>
        KeyFrame,
        /// <summary>Updates carry only the fields that changed.</summary>
        ApplyUpdates
    }
}
