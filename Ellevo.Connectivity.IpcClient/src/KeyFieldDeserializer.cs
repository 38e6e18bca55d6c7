namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Reads a row's key from its key field; <paramref name="index"/> walks the elements of a vector.
    /// </summary>
    public delegate TKey KeyFieldDeserializer<TKey>(in FieldValue value, int index, ref bool hasMore);
}
