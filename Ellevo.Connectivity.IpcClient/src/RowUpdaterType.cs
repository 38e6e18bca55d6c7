namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Applies an update row to an existing result and tells which fields changed or were reset.
    /// </summary>
    public delegate DeserializationResult RowUpdaterType<R>(FieldValue[] fields, ref R row);
}
