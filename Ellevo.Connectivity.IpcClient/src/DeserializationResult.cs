namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// What a <see cref="RowUpdaterType{R}"/> did: one bit per field position that changed or was reset.
    /// </summary>
    public struct DeserializationResult
    {
        public ulong ChangedFields;
        public ulong ResetFields;
    }
}
