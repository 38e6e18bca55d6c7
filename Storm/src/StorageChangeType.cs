namespace Storm
{
    /// <summary>
    /// What changed in a history chunk or storage.
    /// </summary>
    public enum StorageChangeType
    {
        Reset,
        SizeChanged,
        SizeChangedInitialUpdate,
    }
}
