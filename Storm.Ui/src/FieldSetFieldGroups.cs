using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Data;

namespace Storm.Ui
{
	/// <summary>
	/// The field groups <see cref="QuoteFieldSelector"/> shows for one field set, and the value types of the set's fields.
	/// </summary>
	public sealed class FieldSetFieldGroups : INotifyPropertyChanged
	{
		private readonly IDictionary<string, FieldValueType> _fieldTypes;

		public FieldSetFieldGroups(FieldSetId setId, IDictionary<string, FieldValueType> fieldTypes, IEnumerable<QuoteViewFieldGroup> fieldGroups)
		{
			SetId = setId;
			_fieldTypes = fieldTypes;
			FieldGroups = fieldGroups.ToArray();
		}

		public FieldSetId SetId { get; }

		public IReadOnlyList<QuoteViewFieldGroup> FieldGroups { get; }

		/// <summary>
		/// Every field of the set once, though a field may stand in several groups.
		/// </summary>
		public IEnumerable<QuoteFieldState> AllFields => FieldGroups.SelectMany(group => group.Fields).Distinct();

		public IEnumerable<QuoteFieldState> DisplayedFields => FieldGroups.SelectMany(group => group.DisplayedFields).Distinct();

		public bool TryGetTypeFor(string fieldName, out FieldValueType valueType) => _fieldTypes.TryGetValue(fieldName, out valueType);

		public void RefreshView()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayedFields)));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public override string ToString() => SetId?.ToString();
	}
}
