namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Writes one field of a <see cref="CustomFieldsStorage"/> row to text and reads it back.
    /// </summary>
    public interface StorageFieldSerializer
    {
        Field Field { get; }
        void DeserializeTo(CustomFieldsStorage storage, int index, string serializedValue);
        string SerializeFrom(CustomFieldsStorage storage, int index);
    }
}
