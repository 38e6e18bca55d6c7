/*
 * Records the value type of each field per symbol. FieldValueTypesBuilder collects symbol and
 * field pairs in a dictionary, and Build wraps them in a read-only FieldValueTypes that answers
 * only lookups by symbol and field name.
 */
using System.Collections.Generic;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Layout
{
    public sealed class FieldValueTypesBuilder
    {
        private readonly Dictionary<SymbolFieldKey, FieldValueType> _types = new Dictionary<SymbolFieldKey, FieldValueType>();

        /// <summary>
        /// Dictionary.Add throws ArgumentException if this symbol and field pair was already added.
        /// </summary>
        public void Add(string symbol, string field, FieldValueType type) => _types.Add(new SymbolFieldKey(symbol, field), type);

        public void Add(string symbol, in FieldSpec fieldSpec) => _types.Add(new SymbolFieldKey(symbol, fieldSpec.Key), fieldSpec.ValueType);

        /// <summary>
        /// Unlike the single-field overloads, this one keys by Name and uses the indexer, so a
        /// repeated pair overwrites the earlier type instead of throwing.
        /// </summary>
        public void Add(string symbol, IEnumerable<FieldSpec> fields)
        {
            foreach (var field in fields)
                _types[new SymbolFieldKey(symbol, field.Name)] = field.ValueType;
        }

        public FieldValueTypes Build() => new FieldValueTypes(_types);
    }

    public sealed class FieldValueTypes
    {
        public static FieldValueTypes Empty { get; } = new FieldValueTypes(EmptyEnumerable<KeyValuePair<SymbolFieldKey, FieldValueType>>.Instance);

        private readonly ReadOnlyMap<SymbolFieldKey, FieldValueType> _types;

        public bool TryGetFieldValueType(string symbol, string field, out FieldValueType type)
        {
            return _types.TryGetValue(new SymbolFieldKey(symbol, field), out type);
        }

        internal FieldValueTypes(IEnumerable<KeyValuePair<SymbolFieldKey, FieldValueType>> types)
        {
            _types = new ReadOnlyMap<SymbolFieldKey, FieldValueType>(types);
        }

        public static FieldValueTypesBuilder GetBuilder() => new FieldValueTypesBuilder();
    }
}
