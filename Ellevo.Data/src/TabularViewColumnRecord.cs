/*
 * Immutable record describing one column of a tabular view: its field key, display texts, optional
 * ordinal and primary flag, and raw group, attribute and derivation strings. The constructor
 * routes the field key, name, groups and attributes through one SharedStringCache accessor and
 * stores what the accessor returns, while description, derivation and serialization name are
 * stored exactly as passed.
 */
using QuadeRex.Strings;

namespace Ellevo.Data
{
    public readonly struct TabularViewColumnRecord
    {
        public readonly string FieldKey;
        public readonly string Name;
        public readonly string Description;
        public readonly int? Ordinal;
        public readonly string Groups;
        public readonly string Attributes;
        public readonly string Derivation;
        public readonly bool? IsPrimary;
        public readonly string SerializationName;

        public TabularViewColumnRecord(
            string fieldKey,
            string name,
            string description,
            int? ordinal,
            string groups,
            string attributes,
            string derivation,
            bool? isPrimary,
            string serializationName)
        {
            // The using declaration disposes the accessor when the constructor returns, after all
            // four lookups are done.
            using var accessor = SharedStringCache.Instance.BeginAccess();
            FieldKey = accessor.Get(fieldKey);
            Name = accessor.Get(name);
            Description = description;
            Ordinal = ordinal;
            Groups = accessor.Get(groups);
            Attributes = accessor.Get(attributes);
            Derivation = derivation;
            IsPrimary = isPrimary;
            SerializationName = serializationName;
        }
    }
}
