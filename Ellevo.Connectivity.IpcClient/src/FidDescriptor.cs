using System.Collections.Generic;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    ///     A descriptor for a FID to use when specifying
    ///     query-related conditions.
    /// </summary>
    public struct FidDescriptor
    {
        /// <summary>
        ///     The FID key to use for identification.
        /// </summary>
        public string Key { get; }

        /// <summary>
        ///     Describes a custom field value transformer to use.
        /// </summary>
        public FieldValueTransformer Transformer { get; }

        /// <summary>
        ///     Constructor.
        /// </summary>
        /// <param name="key">The key to specify.</param>
        /// <param name="transformer">
        ///     The transformer to use.
        /// </param>
        public FidDescriptor(string key, FieldValueTransformer transformer = null)
        {
            Key = key;
            Transformer = transformer;
        }
    }

    /// <summary>
    ///     A descriptor for a FID to use when specifying
    ///     query-related conditions.
    /// </summary>
    public struct KeyFidDescriptor<TKey, TComparer>
        where TComparer : IComparer<TKey>
    {
        /// <summary>
        ///     The FID key to use for identification.
        /// </summary>
        public string Key { get; }

        /// <summary>
        ///      A deserializer for the key.
        /// </summary>
        public KeyFieldDeserializer<TKey> Deserializer { get; }

        /// <summary>
        ///     A comparer for keys.
        /// </summary>
        public TComparer Comparer { get; }
    }
}
