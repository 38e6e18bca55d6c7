using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    internal partial class FieldSetCompatibilityChecker
    {
        private bool getAllMergedSymbolsHaveCompatibleFieldSets()
        {
            var tuple = new tIsFieldSetCompatible();
            return _symbols.All(s => isFieldSetCompatible(GetFieldSetData(s), ref tuple));
        }

        /// <summary>
        /// The loaded field set of a symbol with fields; null for any other symbol. An underlying field set has no id of
        /// its own here, so it is compared by its fields.
        /// </summary>
        private IFieldSetData GetFieldSetData(SelectedSymbolBase symbol)
        {
            if (symbol is not ISelectedSymbolWithFields withFields || withFields.FieldSetId is null)
                return null;
            if (_useUnderlyingFieldSet && withFields.UnderlyingFieldSet is { } underlying)
                return new FieldSetData(new UnderlyingFieldSetId(), underlying.AvailableFields);
            return new FieldSetData(withFields.FieldSetId, withFields.AvailableFields);
        }

        private sealed class FieldSetData : IFieldSetData
        {
            public FieldSetData(FieldSetId id, FieldsMap availableFields)
            {
                Id = id;
                AvailableFields = availableFields;
            }

            public FieldSetId Id { get; }

            public FieldsMap AvailableFields { get; }
        }

        private sealed class UnderlyingFieldSetId : FieldSetId
        {
            protected override FieldSetKey ToFieldSetKey() => throw new NotSupportedException();

            public override bool Equals(FieldSetId other) => ReferenceEquals(this, other);

            public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        }
    }
}
