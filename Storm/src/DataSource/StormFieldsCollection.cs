using Ellevo.Data;
using QuadeRex.Collections;

namespace Storm.DataSource
{
	/// <summary>
	/// The fields of one field set that Storm offers for one aggregation type, found by name without regard to case.
	/// </summary>
	public sealed class StormFieldsCollection
	{
		private readonly StringMap<int, StringMap.CaseInsensitiveComparer> _indexByName;
		private readonly int _primaryFieldIndex;

		public StormFieldsCollection(FieldSetId id, ReadOnlyArray<FieldSpec> fields,
			StringMap<int, StringMap.CaseInsensitiveComparer> indexByName, FieldSpec? weightField, int primaryFieldIndex)
		{
			Id = id;
			Fields = fields;
			WeightField = weightField;
			_indexByName = indexByName;
			_primaryFieldIndex = primaryFieldIndex;
		}

		public FieldSetId Id { get; }

		public ReadOnlyArray<FieldSpec> Fields { get; }

		public int Count => Fields.Count;

		public FieldSpec? WeightField { get; }

		public FieldSpec? PrimaryField => _primaryFieldIndex >= 0 ? Fields[_primaryFieldIndex] : null;

		public FieldSpec? FindField(string name) =>
			name != null && _indexByName.TryGetValue(name, out int index) ? Fields[index] : null;

		public FieldSpec GetFieldOrDefault(string name) => FindField(name) ?? default;

		public FieldSpec? TryGetHistoricKeyField()
		{
			foreach (FieldSpec field in Fields)
			{
				if (field.Role == FieldRole.HistoricKey)
					return field;
			}

			return null;
		}

		public FieldSpec GetHistoricKeyOrDefault() => TryGetHistoricKeyField() ?? default;

		public FieldSpec GetWeightKeyOrDefault(string fieldKey)
		{
			foreach (FieldSpec field in Fields)
			{
				if (field.Key == fieldKey && !string.IsNullOrEmpty(field.WeightFieldKey))
				{
					foreach (FieldSpec weight in Fields)
					{
						if (weight.Key == field.WeightFieldKey)
							return weight;
					}
				}
			}

			return WeightField ?? default;
		}
	}
}
