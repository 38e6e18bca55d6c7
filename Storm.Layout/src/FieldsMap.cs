using System;
using System.Collections.Generic;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// The fields a symbol offers, by name.
    /// </summary>
    public sealed class FieldsMap
    {
        private readonly Dictionary<string, FieldSpec> _fields = new Dictionary<string, FieldSpec>(StringComparer.OrdinalIgnoreCase);

        public FieldsMap(IEnumerable<FieldSpec> fields)
        {
            foreach (var field in fields)
                _fields[field.Name] = field;
        }

        public IEnumerable<FieldSpec> Fields => _fields.Values;

        public bool Contains(string name) => _fields.ContainsKey(name);

        public bool TryGet(string name, out FieldSpec spec)
        {
            return _fields.TryGetValue(name, out spec);
        }
    }
}
