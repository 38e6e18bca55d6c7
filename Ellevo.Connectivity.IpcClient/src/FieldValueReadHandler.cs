namespace Ellevo.Connectivity.IpcClient
{
    public delegate T FieldValueReadHandler<T>(in FieldValue value);

    public delegate T IndexedFieldValueReader<T>(in FieldValue value, int index, ref bool hasMore);
}
