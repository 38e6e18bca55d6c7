using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using Ellevo.Data.TorriRix;
using Storm.Layout;

namespace Storm.Ui
{
	/// <summary>
	/// The fields of a quote table: the field sets of its symbols (<see cref="QuoteAvailableFieldsModel"/> each, the default
	/// field set while no symbol has loaded its own) and the fields selected across them. Until a selection is made, the first
	/// field set's default fields are selected: the ones last saved for it, else its primary quote fields. The selection is kept
	/// by name when the field sets change. The status is synchronizing while a symbol still loads its fields.
	/// </summary>
	public sealed class QuoteFieldsModel : WithSynchronizationStatus, IDisposable
	{
		private readonly IDictionary<string, FieldSetDefaultFields> _defaultFields;
		private readonly List<QuoteAvailableFieldsModel> _fieldSets = new List<QuoteAvailableFieldsModel>();
		private SelectedSymbol[] _symbols = Array.Empty<SelectedSymbol>();
		private SynchronizationStatus _status = SynchronizationStatus.Stable;
		private bool _selectionMade;

		internal QuoteFieldsModel(IDictionary<string, FieldSetDefaultFields> defaultFields)
		{
			_defaultFields = defaultFields;
			SelectedFields = new ObservableCollection<FieldSpec>();
			Rebuild();
		}

		private QuoteFieldsModel(QuoteFieldsModel other)
		{
			_defaultFields = other._defaultFields;
			_selectionMade = other._selectionMade;
			SelectedFields = new ObservableCollection<FieldSpec>(other.SelectedFields);
			foreach (var fieldSet in other._fieldSets)
				_fieldSets.Add(new QuoteAvailableFieldsModel(fieldSet, SelectedFields));
		}

		public ObservableCollection<FieldSpec> SelectedFields { get; }

		public IReadOnlyList<QuoteAvailableFieldsModel> FieldSets => _fieldSets;

		/// <summary>
		/// The first field set, the one the table is quoted in.
		/// </summary>
		public QuoteAvailableFieldsModel AvailableFields => _fieldSets[0];

		public SynchronizationStatus Status
		{
			get => _status;
			private set
			{
				if (_status != value)
				{
					_status = value;
					OnPropertyChanged(nameof(Status));
				}
			}
		}

		public string ErrorMessage => null;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// A copy with its own selection, for a window to edit.
		/// </summary>
		public QuoteFieldsModel Clone() => new QuoteFieldsModel(this);

		/// <summary>
		/// Takes the field sets of <paramref name="symbols"/>, as each loads them.
		/// </summary>
		public void SetSymbols(IEnumerable<SelectedSymbol> symbols)
		{
			foreach (var symbol in _symbols)
				symbol.PropertyChanged -= OnSymbolPropertyChanged;
			_symbols = symbols.ToArray();
			foreach (var symbol in _symbols)
				symbol.PropertyChanged += OnSymbolPropertyChanged;
			Rebuild();
		}

		public void SelectField(FieldSpec field)
		{
			_selectionMade = true;
			if (!SelectedFields.Contains(field))
				SelectedFields.Add(field);
		}

		public void UnselectField(FieldSpec field)
		{
			_selectionMade = true;
			SelectedFields.Remove(field);
		}

		public void ResetSelectedFields(IEnumerable<FieldSpec> fields)
		{
			_selectionMade = true;
			var selected = fields.Select(FindByName).ToList();
			SelectedFields.Clear();
			foreach (var field in selected.Distinct())
				SelectedFields.Add(field);
		}

		/// <summary>
		/// Keeps the selected fields of each field set as its default fields.
		/// </summary>
		public void SaveDefaultFields()
		{
			foreach (var fieldSet in _fieldSets)
			{
				var names = SelectedFields.Where(field => fieldSet.AllFields.Contains(field)).Select(field => field.Name).ToArray();
				if (names.Length > 0)
				{
					var key = fieldSet.SetId.ToString();
					_defaultFields[key] = new FieldSetDefaultFields(key, names);
				}
			}
		}

		public void Dispose()
		{
			foreach (var symbol in _symbols)
				symbol.PropertyChanged -= OnSymbolPropertyChanged;
			_symbols = Array.Empty<SelectedSymbol>();
			foreach (var fieldSet in _fieldSets)
				fieldSet.Dispose();
		}

		private void OnSymbolPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
				Rebuild();
		}

		private void Rebuild()
		{
			foreach (var fieldSet in _fieldSets)
				fieldSet.Dispose();
			_fieldSets.Clear();

			var setIds = new HashSet<FieldSetId>();
			foreach (var symbol in _symbols)
			{
				if (symbol.Status == SynchronizationStatus.Stable && symbol.AvailableFields != null && setIds.Add(symbol.FieldSetId))
				{
					var fields = symbol.AvailableFields.Fields.GetFieldsFor(FieldQueryTypeSupport.Quote);
					_fieldSets.Add(new QuoteAvailableFieldsModel(symbol.FieldSetId, fields, SelectedFields));
				}
			}
			if (_fieldSets.Count == 0)
				_fieldSets.Add(new QuoteAvailableFieldsModel(DefaultFieldSetId.Instance, Enumerable.Empty<FieldSpec>(), SelectedFields));

			var selected = _selectionMade ? SelectedFields.Select(FindByName).ToList() : GetDefaultFields(_fieldSets[0]).ToList();
			if (!selected.SequenceEqual(SelectedFields))
			{
				SelectedFields.Clear();
				foreach (var field in selected.Distinct())
					SelectedFields.Add(field);
			}

			Status = _symbols.Any(symbol => symbol.Status == SynchronizationStatus.Synchronizing)
				? SynchronizationStatus.Synchronizing
				: SynchronizationStatus.Stable;
			OnPropertyChanged(nameof(FieldSets));
			OnPropertyChanged(nameof(AvailableFields));
		}

		private IEnumerable<FieldSpec> GetDefaultFields(QuoteAvailableFieldsModel fieldSet)
		{
			if (_defaultFields != null && _defaultFields.TryGetValue(fieldSet.SetId.ToString(), out var defaults))
			{
				foreach (var name in defaults.Fields)
				{
					var field = fieldSet.AllFields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
					if (!field.IsDefault)
						yield return field;
				}
			}
			else
			{
				foreach (var field in fieldSet.AllFields.Where(f => f.IsPrimaryFor(QueryContexts.Quote)))
					yield return field;
			}
		}

		/// <summary>
		/// The field of that name in the field sets, the first set first; else the field itself.
		/// </summary>
		private FieldSpec FindByName(FieldSpec field)
		{
			foreach (var fieldSet in _fieldSets)
			{
				var found = fieldSet.AllFields.FirstOrDefault(f => string.Equals(f.Name, field.Name, StringComparison.OrdinalIgnoreCase));
				if (!found.IsDefault)
					return found;
			}
			return field;
		}

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
