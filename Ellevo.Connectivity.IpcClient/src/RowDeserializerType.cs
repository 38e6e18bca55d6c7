namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Builds one result from a row of field values; <paramref name="index"/> walks the elements of
    /// vector values, and <paramref name="hasMore"/> is set while elements remain.
    /// </summary>
    public delegate R RowDeserializerType<R>(FieldValue[] fields, int index, ref bool hasMore);
}
