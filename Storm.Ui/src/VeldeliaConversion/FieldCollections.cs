/*
 * Maps field names to field values for lookup by exact name, by alias, or by a looser spelling
 * match. The base class takes a name-keyed dictionary and an optional alias map and resolves each
 * alias to its target field once, in the constructor. TryGet then searches the main dictionary,
 * then the aliases, then space-stripped names compared without regard to case, and last the "mid"
 * shorthand. The two sealed subclasses build the dictionary from a sequence keyed on each item's
 * Name and differ only in how they report a field's .NET type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Storm.Ui.VeldeliaConversion
{
    internal abstract class FieldCollection<TField> : IFieldCollection<TField>
        where TField : struct
    {
        private const string LogComponent = "FieldLoader";

        /// <summary>
        /// Owned by the collection, keyed by the exact field name, and never changed after
        /// construction.
        /// </summary>
        private readonly Dictionary<string, TField> _fields;
        /// <summary>
        /// Resolved alias table, built once in the constructor; it stays null when no aliases are
        /// given, which is why TryGet reaches it through a null-conditional.
        /// </summary>
        private readonly Dictionary<string, TField> _aliases;

        public FieldCollection(
            Dictionary<string, TField> fields,
             TField? defaultField = null,
                IDictionary<string, string> aliases = null)
        {
            ExceptionHelpers.ThrowIfNull(fields, nameof(fields));

            _fields = fields;
            DefaultField = defaultField;

            // An empty alias map is treated like a null one, so no alias dictionary is allocated.
            if (aliases != null && aliases.Count > 0)
            {
                foreach (var aliasMapping in aliases)
                {
                    var aliasName = aliasMapping.Key;
                    var fieldName = aliasMapping.Value;

                    if (_aliases == null)
                    {
                        _aliases = new Dictionary<string, TField>();
                    }

                    // Aliases are resolved to the field value now rather than to the name, so
                    // TryGet needs only one lookup per alias.
                    if (_fields.TryGetValue(fieldName, out TField field))
                    {
                        if (_aliases.TryGetValue(fieldName, out var existingField))
                        {
                            TraceExt.TraceWarning(
                                LogComponent,
                                $"Trying to add alias '{aliasName}' for '{fieldName}', but it's already added for {existingField}");
                        }
                        else
                        {
                            _aliases.Add(aliasName, field);
                        }
                    }
                    else
                    {
                        // An alias whose target is not a field is still registered, mapped to
                        // default(TField), so TryGet reports success for it with a default value;
                        // for ResolvedField this shows up as IsDefault being true.
                        TraceExt.TraceWarning(
                            LogComponent,
                            $"Trying to add alias '{aliasName}' for a field '{fieldName}' that can't be found");
                        _aliases.Add(aliasName, default);
                    }
                }
            }
            else
            {
                _aliases = null;
            }
        }

        public int Count => _fields.Count;

        public TField? DefaultField { get; }

        /* In order to optimize IEnumerable<TField> extensions */
        public Dictionary<string, TField>.ValueCollection.Enumerator GetEnumerator()
        {
            return _fields.Values.GetEnumerator();
        }

        public bool TryGet(string fieldName, out TField resolvedField)
        {
            // Exact names win over aliases, and both are plain dictionary lookups before the
            // slower fallbacks.
            if (_fields.TryGetValue(fieldName, out resolvedField) ||
                (_aliases?.TryGetValue(fieldName, out resolvedField) ?? false))
            {
                return true;
            }

            // Linear scan that removes spaces from each stored key and compares it with the
            // request, ignoring case under the current culture. For example, "midpoint" matches
            // the key "Mid Point". The request itself keeps its spaces, so "mid point" does not
            // match here.
            var veldeliaFieldName = _fields.Keys
                .FirstOrDefault(k => string.Equals(
                                    k.Replace(" ", ""),
                                    fieldName,
                                    StringComparison.CurrentCultureIgnoreCase));
            if (!string.IsNullOrEmpty(veldeliaFieldName))
            {
                return _fields.TryGetValue(veldeliaFieldName, out resolvedField);
            }

            // Last resort: "mid" in any case maps to the field named exactly "Mid Point", if
            // present.
            return string.Equals("mid", fieldName, StringComparison.CurrentCultureIgnoreCase)
                && _fields.TryGetValue("Mid Point", out resolvedField);
        }

        IEnumerator<TField> IEnumerable<TField>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public abstract Type GetTypeOf(TField field);
    }

    internal sealed class FieldSpecCollection : FieldCollection<FieldSpec>
    {
        public FieldSpecCollection(
            IEnumerable<FieldSpec> fields,
            FieldSpec? defaultField,
            IDictionary<string, string> aliases = null)
            : base(fields.ToDictionary(fs => fs.Name), defaultField, aliases)
        {
        }

        public override Type GetTypeOf(FieldSpec field)
        {
            return FidField.GetFieldValueTypeMapping(field.ValueType);
        }
    }

    internal sealed class ResolvedFieldCollection : FieldCollection<ResolvedField>
    {
        public ResolvedFieldCollection(
            IEnumerable<ResolvedField> fields,
            IDictionary<string, string> aliases)
            : base(fields.ToDictionary(rf => rf.Name), aliases: aliases)
        {
        }

        public override Type GetTypeOf(ResolvedField field)
        {
            return field.FieldType;
        }
    }
}
