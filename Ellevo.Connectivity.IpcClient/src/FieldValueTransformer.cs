namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Rewrites field values of a row stream in order; <see cref="Init"/> starts a new stream.
    /// </summary>
    public interface FieldValueTransformer
    {
        void Init();

        void Transform(ref FieldValue fieldValue);
    }
}
