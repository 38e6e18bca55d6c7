using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides information about a field.
    /// Example of use: <code> var columnHeaderIdentifier = fieldValueReader.GetSlow(someFieldReaderHelper);</code>
    /// </summary>
    public interface FieldReaderHelper<TVal> : WithFieldRole
    {
        /// <summary>
        /// Field.
        /// </summary>
        Field Field { get; }

        /// <summary>
        /// Name of the field.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Field type.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Data type.
        /// </summary>
        FieldDataType DataType { get; }

        /// <summary>
        /// Retrieves value associated with this field from data reader.
        /// </summary>
        TVal Get(FieldValueReader reader);
    }
}
