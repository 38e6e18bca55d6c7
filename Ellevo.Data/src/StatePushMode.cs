namespace Ellevo.Data
{
    /// <summary>
    /// Push mode to undo/redo stack
    /// </summary>
    public enum StatePushMode
    {
        /// <summary>
        /// Push if it was executed; this includes undo and redo
        /// </summary>
        Executed,
        /// <summary>
        /// Push if it was posted; this is effectively a new action
        /// </summary>
        Posted,
        /// <summary>
        /// The list pushed its state itself, at once
        /// </summary>
        Managed = Executed,
        // Names callers give to the members above, and members of their own.
        Retry = Posted
    }
}
