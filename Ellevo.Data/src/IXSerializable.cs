namespace Ellevo.Data
{
    /// <summary>
    /// Marks a type that <see cref="XSerialization{T}"/> writes to and reads from XML: the type carries the
    /// <see cref="XSerializableAttribute"/>, an instance method XSerialize(XElement) and a static XDeserialize(XElement).
    /// </summary>
    public interface IXSerializable
    {
    }
}
