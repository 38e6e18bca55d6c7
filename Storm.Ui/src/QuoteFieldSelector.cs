/*
 * Builds and runs a dialog for choosing fields across several field sets. The constructor clones
 * the model and seeds the chosen-name list from its selected fields. It then waits until every
 * view spec has left Pending before OnViewSpecsResolved turns each field set into grouped
 * QuoteFieldState instances via CreateFieldSetGroups. One state object exists per field name,
 * matched case-insensitively, and is shared by every group and set that shows it. Field clicks,
 * group-title clicks, Select All/Clear All and the preview list all flip Selected on those states,
 * keep _selectedFields in step and then recalculate group check states.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QuadeRex.Collections;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using static System.StringComparer;

namespace Storm.Ui
{
	public partial class QuoteFieldSelector : Window, WithSynchronizationStatus, System.ComponentModel.INotifyPropertyChanged
	{
		private const string __showFieldTypesColumn = "ShowFieldTypes";
		private static readonly TraceSource __trace = TraceSources.New(nameof(QuoteFieldSelector));
		private static readonly PersistentStore.Key __storeKey = PersistentStore.ForAssembly(typeof(StormUi).Assembly)["Quote", "FieldSelectionWindow"];
		private static readonly DependencyPropertyKey __fieldSetFieldGroupsPropertyKey;
		private static readonly DependencyPropertyKey __fieldGroupsPropertyKey;
		/// <summary>
		/// Keyed by field set id; entries still Pending are watched until they resolve, and only
		/// entries whose status is Attained contribute a layout.
		/// </summary>
		private readonly Dictionary<FieldSetId, SynchronizedResult<QuoteViewSpec>> _viewSpecs;
		/// <summary>
		/// Ordered list of chosen names bound to the preview list; SelectField and UnselectField
		/// compare with OrdinalIgnoreCase so each name appears once, in the order it was chosen.
		/// </summary>
		private readonly ObservableCollection<string> _selectedFields;

		public static readonly DependencyProperty FieldSetFieldGroupsProperty;
		public static readonly DependencyProperty FieldGroupsProperty;
		public static readonly DependencyProperty SelectedFieldSetProperty;
		public static readonly DependencyProperty SearchTextProperty;

		/// <summary>
		/// FieldSets and FieldGroups are registered read-only with private keys so only this class
		/// can set them; SearchText changes are routed to OnSearchTextChanged.
		/// </summary>
		static QuoteFieldSelector()
		{
			FieldTypeByNameConverter = new FieldTypeConverter();
			default(PropertyHelper<QuoteFieldSelector>)
				.RegisterReadOnly<IEnumerable<FieldSetFieldGroups>>(ref __fieldSetFieldGroupsPropertyKey, ref FieldSetFieldGroupsProperty, "FieldSets")
				.RegisterReadOnly<IEnumerable<QuoteViewFieldGroup>>(ref __fieldGroupsPropertyKey, ref FieldGroupsProperty, "FieldGroups")
				.Register<FieldSetFieldGroups>(ref SelectedFieldSetProperty, "SelectedFieldSet")
				.Register<string>(ref SearchTextProperty, "SearchText", new PropertyMetadata((d, e) => (d as QuoteFieldSelector).OnSearchTextChanged(e.NewValue as string)));
		}

		public QuoteFieldSelector(QuoteFieldsModel fieldsModel, Dictionary<FieldSetId, SynchronizedResult<QuoteViewSpec>> viewSpecs)
		{
			FieldsModel = fieldsModel.Clone();
			InitializeComponent();

			bool viewSpecsResolved = true;
			_viewSpecs = viewSpecs;
			// GetFieldNames drops case-insensitive duplicates and keeps the first spelling, so the
			// list starts distinct.
			_selectedFields = new ObservableCollection<string>(GetFieldNames(fieldsModel.SelectedFields));
			// Only pending specs are subscribed; if none are pending the groups are built at once,
			// otherwise OnViewSpecPropertyChanged builds them when the last one resolves.
			foreach (var viewSpec in viewSpecs.Values)
			{
				if (viewSpec.Status == SynchronizationStatus.Pending)
				{
					viewSpec.PropertyChanged += OnViewSpecPropertyChanged;
					viewSpecsResolved = false;
				}
			}
			if (viewSpecsResolved)
				OnViewSpecsResolved();
			else
				Closed += (s, args) =>
				{
					foreach (var spec in _viewSpecs.Values)
						spec.PropertyChanged -= OnViewSpecPropertyChanged;
				};

			DataContext = this;
		}

		public static IMultiValueConverter FieldTypeByNameConverter { get; }
		public IEnumerable<FieldSetFieldGroups> FieldSets
		{
			get { return GetValue(FieldSetFieldGroupsProperty) as IEnumerable<FieldSetFieldGroups>; }
			private set { SetValue(__fieldSetFieldGroupsPropertyKey, value); }
		}
		public IEnumerable<QuoteViewFieldGroup> FieldGroups
		{
			get { return GetValue(FieldGroupsProperty) as IEnumerable<QuoteViewFieldGroup>; }
			private set { SetValue(__fieldGroupsPropertyKey, value); }
		}
		public FieldSetFieldGroups SelectedFieldSet { get { return GetValue(SelectedFieldSetProperty) as FieldSetFieldGroups; } set { SetValue(SelectedFieldSetProperty, value); } }
		public string SearchText { get { return GetValue(SearchTextProperty) as string; } set { SetValue(SearchTextProperty, value); } }
		public ObservableCollection<string> SelectedFields { get { return _selectedFields; } }
		public QuoteFieldsModel FieldsModel { get; }

		#region WithSynchronizationStatus

		public SynchronizationStatus Status => throw new NotSupportedException();
		public string ErrorMessage => throw new NotSupportedException();

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		#endregion

		/// <summary>
		/// Does nothing for a null set; refreshes every group's view before the set's own view.
		/// </summary>
		private static void RefreshViews(FieldSetFieldGroups fieldSet)
		{
			if (fieldSet == null)
				return;

			foreach (var group in fieldSet.FieldGroups)
				group.RefreshView();
			fieldSet.RefreshView();
		}

		/// <summary>
		/// Without a usable layout all available fields go into one "Fields" group in their given
		/// order; otherwise fields follow the layout's custom groups and ordinals, and leftovers
		/// form a backfill group.
		/// </summary>
		private static FieldSetFieldGroups CreateFieldSetGroups(QuoteAvailableFieldsModel availableFields, QuoteViewSpec viewSpec, FieldStateProvider fieldProvider, Func<object, bool> filter)
		{
			var groups = new List<QuoteViewFieldGroup>();
			// True when viewSpec is null (the null-conditional yields null, which is not false) or
			// when it has no columns.
			if (viewSpec?.Columns.IsEmpty() != false)
			{
				var allFields = availableFields.AllFields.Select(f => fieldProvider(f.Name));
				var fieldGroup = new QuoteViewFieldGroup("Fields", allFields.ToArray(), filter);
				groups.Add(fieldGroup);
			}
			else
			{
				// This lets us preserve the field layout order.
				var groupFields = new Dictionary<string, List<(FieldSpec field, int order)>>();

				// Fields that haven't been associated with a custom group.
				var unassignedFieldsSet = new HashSet<FieldSpec>(availableFields.AllFields);

				// Prevent added duplicate columns of the same field and group and also prevent backfilling later from taking precedence over the intended spec with the same field name and groups.
				var createdColumns = new HashSet<(string fieldKey, string fieldName)>();
				foreach (var column in viewSpec.Columns)
				{
					// Columns with no field keys are warned about; columns whose keys don't yield
					// a single key through TakeIfSingle are skipped as derivations.
					if (!column.FieldKeys.TakeIfSingle(out var fieldKey, false)
						|| column.FieldKeys.IsEmpty())
					{
						if (column.FieldKeys.IsEmpty())
						{
							TraceSources.TraceWarning(__trace, "Invalid view column '" + column.Name + "' - missing field keys.");
						}
						else
						{
							__trace.TraceInformation("Skipping '" + column.Name + "' view column since derivations are not supported.");
						}
					}
					else
					{
						// One key can resolve to a field plus its aliases; the filter on the
						// following lines drops any (key, field) pair an earlier column already
						// created, and the column is skipped when nothing is left.
						var supportedFields = availableFields.GetFieldAndAliasesForName(fieldKey);
						if (supportedFields.IsEmpty())
						{
							TraceSources.TraceWarning(__trace, $"Unrecognized field - {fieldKey}");
						}
						else if ((supportedFields = supportedFields.Where(spec => !createdColumns.Contains((fieldKey, spec.Name))).ToArray()).IsEmpty())
						{
							__trace.TraceInformation($"Skipping {column.Name} column as it was already added.");
						}
						else
						{
							foreach (var customGroup in column.Groups)
							{
								// Add a new list if we haven't encountered this custom group yet.
								if (!groupFields.TryGetValue(customGroup.Name, out var lookup))
								{
									lookup = new List<(FieldSpec field, int order)>();
									groupFields.Add(customGroup.Name, lookup);
								}

								// Use an ordinal value if we have one, otherwise, generate one (using count).
								int ordinal = -supportedFields.Count();
								foreach (var supportedField in supportedFields)
								{
									// A column ordinal, when present, is shared by all its fields,
									// and the stable OrderBy keeps them in enumeration order;
									// without one, three fields get -3, -2 and -1.
									lookup.Add((supportedField, column.Ordinal ?? ordinal++));
									createdColumns.Add((fieldKey, supportedField.Name));
								}
							}
						}
					}
				}

				// Create custom groups of fields.
				foreach (var lookup in groupFields)
				{
					// Create ordered list of visible fields.
					var customFields = lookup.Value.OrderBy(tup => tup.order).Select(tup => tup.field);

					// Create custom field group.
					var customFieldStates = new List<QuoteFieldState>();
					// Removing each placed field from the unassigned set leaves only the fields no
					// custom group claimed for the backfill group.
					foreach (var customField in customFields)
					{
						// Remove this field from the map of fields that weren't associated with any groups.
						unassignedFieldsSet.Remove(customField);
						// The provider returns the shared state for this name, so a field in
						// several groups toggles as one.
						var field = fieldProvider(customField.Name);
						customFieldStates.Add(field);
					}

					var customGroup = new QuoteViewFieldGroup(lookup.Key, customFieldStates.ToArray(), filter);
					groups.Add(customGroup);
				}

				// Create 'backfill' group of fields (the ones that weren't associated with custom groups).
				if (unassignedFieldsSet.Count > 0)
				{
					// Takes the first candidate name that no custom group already uses; if the
					// layout has an "Other Fields" group, the leftovers are titled
					// "Uncategorized".
					string backfillGroupName = GetPossibleGroupNames().First(groupName => !groups.Any(g => g.Title == groupName));
					var backfilledFields = unassignedFieldsSet.Select(f => fieldProvider(f.Name)).ToArray();
					var backfilledFieldsGroup = new QuoteViewFieldGroup(backfillGroupName, backfilledFields, filter);
					groups.Add(backfilledFieldsGroup);
				}
			}

			groups.TrimExcess();
			// Groups start with their AllSelected computed from the states' initial Selected
			// values.
			foreach (var group in groups)
				group.RecalculateAllSelected();

			// Case-insensitive map from field name to value type, handed to FieldSetFieldGroups;
			// FieldTypeConverter reads it through TryGetTypeFor.
			var availableFieldTypesForViewing = availableFields.AllFields.ToDictionary(f => f.Name, f => f.ValueType, StringComparer.OrdinalIgnoreCase);
			return new FieldSetFieldGroups(availableFields.SetId, availableFieldTypesForViewing, groups);
		}

		/// <summary>
		/// Yielded lazily in order of preference, so the First call in CreateFieldSetGroups stops
		/// at the first free name.
		/// </summary>
		private static IEnumerable<string> GetPossibleGroupNames()
		{
			// Some names that we think are possible for backfilled groups.
			yield return "Other Fields";
			yield return "Uncategorized";
			yield return "Uncategorized Fields";
			yield return "Unassigned";
			yield return "Unassigned Fields";
			yield return "Unlabeled";
			yield return "Unlabeled Fields";
			yield return "Others";
			yield return "Other";
			yield return "Fields";
			yield return "Group";
			yield return "_";
			yield return "__";
			yield return "___";
			yield return "*";
			yield return "**";
			yield return "***";
			yield return "-";
			yield return "--";
			yield return "---";
			yield return "";
		}

		/// <summary>
		/// FilterFields reads SearchText whenever a view refreshes, so only the shown set is
		/// refreshed here; OnFieldSetTitleClicked refreshes a set when the user switches to it.
		/// </summary>
		private void OnSearchTextChanged(string searchText)
		{
			// Search filtering heppens lazily when views are computed.
			RefreshViews(SelectedFieldSet);
		}

		/// <summary>
		/// Reacts only to Status notifications that leave Pending, and unsubscribes so each spec is
		/// handled once; the groups are built only when no spec is still pending.
		/// </summary>
		private void OnViewSpecPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (sender is WithSynchronizationStatus value && WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true) && value.Status != SynchronizationStatus.Pending)
			{
				value.PropertyChanged -= OnViewSpecPropertyChanged;
				if (!_viewSpecs.Values.Any(vs => vs.Status == SynchronizationStatus.Pending))
					OnViewSpecsResolved();
			}
		}

		private void OnViewSpecsResolved()
		{
			var fieldSets = new List<FieldSetFieldGroups>(FieldsModel.FieldSets.Count + 1);
			var distinctFields = new Dictionary<string, QuoteFieldState>(StringComparer.OrdinalIgnoreCase);
			// Snapshot of the chosen names with case-insensitive lookup, used only to set each new
			// state's initial Selected.
			var selectedFields = SelectedFields.ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
			var fieldProvider = new FieldStateProvider(name =>
			{
				// This ensures that the fields are mutable and displayed as the same instance everywhere they appear.
				// Otherwise, there will be a field in the main group of all fields (e.g. just 'Fields') that won't have the same instance as it does in any custom groups.
				if (!distinctFields.TryGetValue(name, out var state))
				{
					state = new QuoteFieldState(name) { Selected = selectedFields.Contains(name) };
					distinctFields.Add(name, state);
				}

				return state;
			});

			var filter = new Func<object, bool>(FilterFields);
			foreach (var fieldSetModel in FieldsModel.FieldSets)
			{
				_viewSpecs.TryGetValue(fieldSetModel.SetId, out var sync);
				// A spec that is missing or not Attained gives null, which makes
				// CreateFieldSetGroups fall back to the single flat group.
				var viewSpec = sync?.Status == SynchronizationStatus.Attained ? sync.Result : null;
				var fieldSetGroups = CreateFieldSetGroups(fieldSetModel, viewSpec, fieldProvider, filter);
				fieldSets.Add(fieldSetGroups);
			}
			FieldSets = fieldSets;
			// The first set is shown initially.
			SelectedFieldSet = FieldSets?.First();
		}

		/// <summary>
		/// Keeps a field when its name contains every space-separated word of the search, ignoring
		/// case; "bid size" matches "BidSize". Repeated spaces produce empty words, which IndexOf
		/// finds at 0, so they exclude nothing. Items that are not QuoteFieldState are hidden.
		/// </summary>
		private bool FilterFields(object obj)
		{
			var searchText = SearchText;
			if (string.IsNullOrWhiteSpace(searchText))
				return true;

			// Prevent the filter from expanding in size every time there's a duplicate word in the search text.
			var parts = searchText.Split(' ').Distinct(OrdinalIgnoreCase);
			if (obj is QuoteFieldState state)
			{
				// Check that the name contains all of the words/parts of the search text.
				var name = state.Name;
				return parts.All(part => name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
			}
			
			return false;
		}

		private void OnOkClicked(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void OnSelectAllClicked(object sender, RoutedEventArgs e)
		{
			ApplySelectionToAll(selected: true);
		}

		private void OnClearAllClicked(object sender, RoutedEventArgs e)
		{
			ApplySelectionToAll(selected: false);
		}

		/// <summary>
		/// Acts only on the displayed fields of the shown set. Every group in every set is then
		/// recalculated, because a state may also appear in other sets' groups.
		/// </summary>
		private void ApplySelectionToAll(bool selected)
		{
			var fieldSet = SelectedFieldSet;
			if (fieldSet == null)
				return;

			ApplySelection(fieldSet.DisplayedFields, selected);
			foreach (var group in FieldSets.SelectMany(fs => fs.FieldGroups))
				group.RecalculateAllSelected();
		}

		private void SelectField(string field)
		{
			if (!_selectedFields.Contains(field, OrdinalIgnoreCase))
				_selectedFields.Add(field);
		}

		/// <summary>
		/// Linear case-insensitive scan; removes the first match, which is the only one since
		/// SelectField keeps names distinct.
		/// </summary>
		private void UnselectField(string field)
		{
			// Terrible performance but there shouldn't be many elements.
			var index = _selectedFields.IndexOf(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase));
			if (index >= 0)
				_selectedFields.RemoveAt(index);
		}

		/// <summary>
		/// A mixed group has a null AllSelected, which GetValueOrDefault reads as false, so
		/// clicking it selects the group's fields; a fully selected group is cleared. Every group
		/// in every set is then recalculated, because the states are shared.
		/// </summary>
		private void OnFieldGroupTitleClicked(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
			{
				if (element.DataContext is QuoteViewFieldGroup fieldGroup)
				{
					// Invert selection and apply to all fields in the group.
					bool select = !fieldGroup.AllSelected.GetValueOrDefault();
					ApplySelection(fieldGroup.DisplayedFields, select);
					foreach (var group in FieldSets.SelectMany(fs => fs.FieldGroups))
						group.RecalculateAllSelected();
				}
			}
		}

		/// <summary>
		/// The two-way binding on the toggle has already stored the new value in Selected, so the
		/// chosen-name list is updated to match it. Every group holding the shared state is
		/// recalculated, including groups in other sets.
		/// </summary>
		private void OnAvailableFieldClicked(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
			{
				if (element.DataContext is QuoteFieldState fieldState)
				{
					// Button was toggled, update state of each group that the field is in.
					foreach (var group in fieldState.Groups)
						group.RecalculateAllSelected();

					if (fieldState.Selected)
						SelectField(fieldState.Name);
					else
						UnselectField(fieldState.Name);
				}
			}
		}

		/// <summary>
		/// The states are flipped first and the chosen-name list is updated afterwards; SelectField
		/// and UnselectField skip names already present or absent.
		/// </summary>
		private void ApplySelection(IEnumerable<QuoteFieldState> fields, bool select)
		{
			foreach (var field in fields)
				field.Selected = select;

			if (select)
			{
				foreach (var field in fields)
					SelectField(field.Name);
			}
			else
			{
				foreach (var field in fields)
					UnselectField(field.Name);
			}
		}

		/// <summary>
		/// The preview item's DataContext is the name itself. Because states are shared per name,
		/// clearing the first matching state also clears it in every group that shows it, so the
		/// search stops at the first set that has one.
		/// </summary>
		private void OnPreviewFieldItemClicked(object sender, RoutedEventArgs e)
		{
			if (!((sender as FrameworkElement)?.DataContext is string field))
				return;

			foreach (var fieldSetGroup in FieldSets)
			{
				var state = fieldSetGroup.AllFields.FirstOrDefault(candidate => candidate.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
				if (state != null)
				{
					state.Selected = false;
					foreach (var group in state.Groups)
						group.RecalculateAllSelected();
					UnselectField(field);
					break;
				}
			}
		}

		/// <summary>
		/// Refreshes the newly chosen set so the current search text applies to it.
		/// </summary>
		private void OnFieldSetTitleClicked(object sender, RoutedEventArgs e)
		{
			if (sender is FrameworkElement element)
			{
				if (element.DataContext is FieldSetFieldGroups fieldSetGroups)
				{
					SelectedFieldSet = fieldSetGroups;
					RefreshViews(SelectedFieldSet);
				}
			}
		}

		/// <summary>
		/// Yields names lazily and drops case-insensitive repeats, keeping the first spelling:
		/// ["Bid", "BID", "Ask"] gives "Bid" and "Ask".
		/// </summary>
		internal static IEnumerable<string> GetFieldNames(IEnumerable<FieldSpec> fields)
		{
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var field in fields.Safe())
			{
				if (!set.Contains(field.Name))
				{
					set.Add(field.Name);
					yield return field.Name;
				}
			}
		}

		/// <summary>
		/// Maps a field name to its single shared QuoteFieldState.
		/// </summary>
		private delegate QuoteFieldState FieldStateProvider(string name);

		/// <summary>
		/// Expects the shown FieldSetFieldGroups and a field name, as the preview list's
		/// MultiBinding supplies them. It looks up the field's value type, turns it into a display
		/// name through UiConverters.FieldSpecDisplayName and upper-cases string results. Any other
		/// input returns UnsetValue, so a name not found in the shown set gets no type label.
		/// </summary>
		private sealed class FieldTypeConverter : IMultiValueConverter
		{
			public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (values.Length == 2)
				{
					if (values[0] is FieldSetFieldGroups pdh && values[1] is string field && pdh.TryGetTypeFor(field, out var value))
					{
						var displayName = UiConverters.FieldSpecDisplayName.Convert(value, targetType, null, culture);
						if (displayName is string s)
							return s.ToUpper();
						return displayName;
					}
				}
				return System.Windows.DependencyProperty.UnsetValue;
			}

			public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}
	}
}
