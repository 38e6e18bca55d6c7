/*
 * Keeps the field lists of a symbol selection in step with the current query context and exposes
 * them as observable models for binding. The constructor subscribes to the query-context source.
 * OnSymbolChanged, OnSymbolPropertyChanged, OnQueryContextChanged and OnFieldsCollectionChanged
 * all lead back to TryBuildFieldModels and TryBuildSeasonalFieldModels. Shared state lives in
 * _currentSymbol and _currentFields, whose setters move event subscriptions and push the
 * selected-field collection into SelectedFields. A merged selection is driven by its first symbol
 * with a loaded field set, used as a template whose field order is copied to the others.
 */
#nullable enable
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Storm.Ui
{
	public class SelectedSymbolsWithFieldsModel : SelectedSymbolsModel<
		SelectedSymbol,
		ISelectedSymbol
	>
	{
		public SelectedSymbolsWithFieldsModel(
			Func<IEnumerable<SelectedSymbol>, ISelectedSymbol> mergeSymbols,
			IQueryContextSource queryContextSource
		)
			: base(mergeSymbols)
		{
			// The source is required because QueryContext reads from it, and every rebuild depends
			// on that value.
			_queryContextSource = queryContextSource ?? throw new ArgumentNullException(nameof(queryContextSource));
			_queryContextSource.QueryContextChanged += OnQueryContextChanged;

			// Both adapters must exist before the initial builds below, since those builds assign
			// their Collection properties.
			SelectedFields = new();
			SeasonalFields = new();

			TryBuildFieldModels(QueryContext);
			TryBuildSeasonalFieldModels(QueryContext);
		}

		private readonly IQueryContextSource _queryContextSource;
		private INotifyPropertyChanged? _currentSymbol;
		/// <summary>
		/// Holds the template symbol, its Fields collection and the selected-field models built for
		/// it; the default value has all three null and means nothing is built.
		/// </summary>
		private FieldsForGroup _currentFields;

		private QueryContext QueryContext => _queryContextSource.QueryContext;

		public ReadOnlyObservableAdapter<MergedFieldModel> SelectedFields { get; }

		public ReadOnlyObservableAdapter<SeasonalFieldModel> SeasonalFields { get; }

		public SeasonalFieldModel? SelectedSeasonalField
		{
			get => _selectedSeasonalField;
			set
			{
				// Uses reference comparison, so assigning the same model again neither calls
				// Select nor raises a change.
				if (!ReferenceEquals(_selectedSeasonalField, value))
				{
					_selectedSeasonalField = value;
					value?.Select();
					RaisePropertyChangedEvent(nameof(SelectedSeasonalField));
				}
			}
		}
		private SeasonalFieldModel? _selectedSeasonalField;

		
		public bool HasValidFieldSelection
		{
			get
			{
				// An empty selection fails here, because HasMissingOrInvalidSymbols returns true
				// when the enumerator yields nothing.
				IEnumerable<SelectedSymbol> symbols = Symbols.Safe();

				if (HasMissingOrInvalidSymbols(symbols))
				{
					return false;
				}

				// Every symbol must have at least one selected field under the current query
				// context.
				if (!symbols.All(s => s.GetSelectedFieldsFor(QueryContext).Any()))
				{
					return false;
				}

				// This flag is set to true only for seasonal aggregation in OnQueryContextChanged;
				// otherwise any non-empty per-symbol selection is enough.
				if (!RequireCommonFieldSelectionForAllSymbols)
				{
					return true;
				}

				return SymbolsHaveCommonFieldSelection(symbols);

				static bool HasMissingOrInvalidSymbols(IEnumerable<SelectedSymbol> symbols)
				{
					using (var e = symbols.GetEnumerator())
					{
						if (!e.MoveNext())
						{
							return true;
						}

						do
						{
							var symbol = e.Current;

							// A null FieldSetId is treated as a field set that is not loaded yet.
							// A symbol is rejected on that, or when IsValidSymbol equals false.
							if (symbol.FieldSetId is null || symbol.IsValidSymbol == false)
							{
								return true;
							}
						}
						while (e.MoveNext());

						return false;
					}
				}
			}
		}

		public override bool HasValidSelection => HasSymbols && HasValidFieldSelection;
		public bool RequireCommonFieldSelectionForAllSymbols { get; set; }

		private bool SymbolsHaveCommonFieldSelection(IEnumerable<ISelectedSymbolWithFields> symbols)
		{
			// Pools the FieldState entries of all symbols so that entries for the same field can
			// be grouped together.
			var allFields = Enumerable.Empty<FieldState>();

			symbols.Iter(s => allFields = allFields.Concat(s.Fields));

			// Groups by field: each group must agree on IsSelected. For example, if X is selected
			// on A but not on B, the result is false. A field present on only one symbol forms a
			// one-entry group, which always agrees.
			foreach (var g in allFields.ToLookup(f => f.Field))
			{
				bool first = g.First().IsSelected;

				if (!g.All(x => x.IsSelected == first))
				{
					return false;
				}
			}

			return true;
		}

		public bool HasValidSeasonalFieldSelection
		{
			get
			{
				// A null or empty Symbols sequence yields false, and so does any symbol without a
				// chosen seasonal field.
				using var e = (Symbols ?? Enumerable.Empty<SelectedSymbol>()).GetEnumerator();

				if (!e.MoveNext())
				{
					return false;
				}

				do
				{
					if (e.Current.SelectedSeasonalField is null)
					{
						return false;
					}
				}
				while (e.MoveNext());

				return true;
			}
		}

		private INotifyPropertyChanged? CurrentSymbol
		{
			set
			{
				// Moves the PropertyChanged subscription so that only the current symbol is
				// observed; setting the same instance again keeps the existing subscription.
				if (value != _currentSymbol)
				{
					if (_currentSymbol is not null)
					{
						_currentSymbol.PropertyChanged -= OnSymbolPropertyChanged;
					}

					_currentSymbol = value;

					if (_currentSymbol is not null)
					{
						_currentSymbol.PropertyChanged += OnSymbolPropertyChanged;
					}
				}
			}
		}

		private FieldsForGroup CurrentFields
		{
			set
			{
				// Uses FieldsForGroup's own operator, which compares the template, the selected
				// collection and the monitored collection by reference.
				if (value != _currentFields)
				{
					SuppressableObservableCollection<MergedFieldModel>? oldSelected = _currentFields.SelectedFields;
					var oldFields = _currentFields.MonitoredFields;

					_currentFields = value;

					// Re-subscribes only when the monitored Fields collection itself changed,
					// which keeps exactly one CollectionChanged handler on the live collection.
					if (!ReferenceEquals(oldFields, _currentFields.MonitoredFields))
					{
						if (oldFields is INotifyCollectionChanged oldNotifier)
						{
							oldNotifier.CollectionChanged -= OnFieldsCollectionChanged;
						}

						if (_currentFields.MonitoredFields is INotifyCollectionChanged newNotifier)
						{
							newNotifier.CollectionChanged += OnFieldsCollectionChanged;
						}
					}

					if (!ReferenceEquals(oldSelected, _currentFields.SelectedFields))
					{
						// Clearing to default pushes null here, which empties the bound
						// SelectedFields adapter.
						SelectedFields.Collection = _currentFields.SelectedFields;
					}
				}
			}
		}

		protected override void RemoveSymbols(object? parameter)
		{
			base.RemoveSymbols(parameter);

			// Both error texts depend on the remaining symbols, so they are announced again after
			// removal.
			RaisePropertyChangedEvent(nameof(SelectionErrorInfo));
			RaisePropertyChangedEvent(nameof(SeasonalFieldSelectionErrorInfo));
		}

		public override void ClearSymbols()
		{
			base.ClearSymbols();

			RaisePropertyChangedEvent(nameof(SelectionErrorInfo));
			RaisePropertyChangedEvent(nameof(SeasonalFieldSelectionErrorInfo));
		}

		private async void OnQueryContextChanged(object? sender, QueryContext oldValue, QueryContext newValue)
		{
			// Seasonal aggregation forces a common field selection and applies the default
			// seasonal set with its first three field names selected; any other aggregation, or
			// none, applies each symbol's default set.
			if (newValue.TryGetAggregationSpec(out var agg))
			{
				if (agg.Period is AggregationType.Seasonal)
				{
					RequireCommonFieldSelectionForAllSymbols = true;

					await ApplyCustomFieldSet(
						SeasonalFieldSet.Default,
						SeasonalFieldSet.Default.Fields.Select(f => f.Name).Take(3).ToList(),
						agg
					);
				}
				else
				{
					RequireCommonFieldSelectionForAllSymbols = false;

					await ApplyDefaultFieldSet(agg);
				}
			}
			else
			{
				RequireCommonFieldSelectionForAllSymbols = false;

				await ApplyDefaultFieldSet();
			}

			// The rebuild runs after the field sets are applied, and allows existing models to be
			// carried over into the new layout.
			TryBuildFieldModels(newValue, true);
			TryBuildSeasonalFieldModels(newValue);
		}

		protected override void OnSymbolChanged()
		{
			// The cast yields null when the selected symbol does not raise PropertyChanged, and
			// SelectionState and SelectionErrorInfo then fall back to their defaults.
			CurrentSymbol = SelectedSymbol as INotifyPropertyChanged;

			TryBuildFieldModels(QueryContext, true);
			TryBuildSeasonalFieldModels(QueryContext);

			base.OnSymbolChanged();
		}

		private void OnSymbolPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// A new Fields collection needs both lists rebuilt, while an UnderlyingFieldSet change
			// affects only the seasonal list.
			if (e.MatchesWith(nameof(ISelectedSymbolWithFields.Fields), true))
			{
				TryBuildFieldModels(QueryContext);
				TryBuildSeasonalFieldModels(QueryContext);
			}
			else if (e.MatchesWith(nameof(ISelectedSymbolWithFields.UnderlyingFieldSet), true))
			{
				TryBuildSeasonalFieldModels(QueryContext);
			}

			if (e.MatchesWithAny(
				nameof(ISelectedSymbolWithFields.SelectionState),
				nameof(ISelectedSymbolWithFields.SelectionErrorInfo)
			))
			{
				// This model exposes properties of the same names, so the symbol's change
				// notification is forwarded under its own name.
				RaisePropertyChangedEvent(e.PropertyName!);
			}
		}

		private void OnFieldsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// For a merged selection, only the first loaded symbol is acted on, and only while it
			// is still the template of the current group.
			if (SelectedSymbol is MergedSelectedSymbols merged)
			{
				ISelectedSymbolWithFields? selectedWithFields = ExtractWithLoadedFieldSet(merged.SelectedSymbols)
					.FirstOrDefault();

				if (ReferenceEquals(selectedWithFields, _currentFields.TemplateSymbol))
				{
					TryUpdateSelectedFieldsFromUnderlyingCollection(selectedWithFields);
				}
			}
			else if (SelectedSymbol is ISelectedSymbolWithFields withFields)
			{
				TryUpdateSelectedFieldsFromUnderlyingCollection(withFields);
			}
			else if (sender is INotifyCollectionChanged c)
			{
				// With no field-bearing symbol selected, the handler unsubscribes from the sender
				// so that a stale collection stops calling it.
				c.CollectionChanged -= OnFieldsCollectionChanged;
			}

			void TryUpdateSelectedFieldsFromUnderlyingCollection(ISelectedSymbolWithFields? symbol)
			{
				var fields = symbol?.Fields;

				// The sender must be both this symbol's Fields and the monitored collection;
				// events from an older collection are ignored.
				if (ReferenceEquals(fields, sender) &&
					ReferenceEquals(fields, _currentFields.MonitoredFields))
				{
					UpdateSelectedFieldsFromUnderlyingCollection(symbol!, fields!);
				}
			}

			void UpdateSelectedFieldsFromUnderlyingCollection(ISelectedSymbolWithFields symbol, ReadOnlyObservableCollection<FieldState> fields)
			{
				// Nothing is built, or the group uses the shared static empty list, which must
				// never be modified.
				if (_currentFields.SelectedFields is not { } selectedFields ||
					ReferenceEquals(selectedFields, __emptyFieldList))
				{
					return;
				}

				if (selectedFields.Count > fields.Count)
				{
					throw new Exception("Selected fields model-view and model are desynchronized.");
				}

				switch (e.Action)
				{
				// Replace is ignored. Move and Reset reorder the existing models to match the
				// template. Add and Remove are not expected here and throw.
				case NotifyCollectionChangedAction.Replace:
					break;

				case NotifyCollectionChangedAction.Move:
				case NotifyCollectionChangedAction.Reset:
					UpdateSelectedFields(selectedFields, symbol, QueryContext);
					break;

				default:
					throw new NotSupportedException("Unexpected change in underlying Fields collection.");
				}
			}
		}

		private void OnFieldSelectedStateChanged(MergedFieldModel model)
		{
			RaisePropertyChangedEvent(nameof(HasValidFieldSelection));
			RaisePropertyChangedEvent(nameof(HasValidSelection));
		}

		private readonly struct FieldsForGroup
		{
			/// <summary>
			/// Captures templateSymbol.Fields at construction, so a symbol that later swaps its
			/// Fields collection produces a group that compares unequal.
			/// </summary>
			public FieldsForGroup(
				ISelectedSymbolWithFields templateSymbol,
				SuppressableObservableCollection<MergedFieldModel> selectedFields
			)
			{
				TemplateSymbol = templateSymbol ?? throw new ArgumentNullException(nameof(templateSymbol));
				SelectedFields = selectedFields ?? throw new ArgumentNullException(nameof(selectedFields));

				MonitoredFields = templateSymbol.Fields;
			}

			public FieldSetId? Id => TemplateSymbol?.FieldSetId;

			public bool Equals(in FieldsForGroup other)
			{
				return
					ReferenceEquals(TemplateSymbol, other.TemplateSymbol) &&
					ReferenceEquals(SelectedFields, other.SelectedFields) &&
					ReferenceEquals(MonitoredFields, other.MonitoredFields);
			}

			public static bool operator ==(FieldsForGroup x, FieldsForGroup y) => x.Equals(in y);

			public static bool operator !=(FieldsForGroup x, FieldsForGroup y) => !x.Equals(in y);

			public readonly ReadOnlyObservableCollection<FieldState>? MonitoredFields;
			public readonly SuppressableObservableCollection<MergedFieldModel>? SelectedFields;
			public readonly ISelectedSymbolWithFields? TemplateSymbol;
		}

		/// <summary>
		/// Shared empty collection returned by GetMergedFields when a symbol has no fields, so an
		/// empty result allocates nothing.
		/// </summary>
		private static readonly SuppressableObservableCollection<MergedFieldModel> __emptyFieldList = new();

		private static readonly ReadOnlyObservableCollection<MergedFieldModel> __emptyReadOnlyFieldList =
			new(__emptyFieldList);

		private static readonly SuppressableObservableCollection<SeasonalFieldModel> __emptySeasonalFieldList = new();

		private static readonly ReadOnlyObservableCollection<SeasonalFieldModel> __emptyReadOnlySeasonalFieldList =
			new(__emptySeasonalFieldList);

		/// <summary>
		/// With allowCarryOver set, existing MergedFieldModel instances are kept and rebound
		/// instead of being recreated, so their state survives a rebuild.
		/// </summary>
		private void TryBuildFieldModels(QueryContext queryContext, bool allowCarryOver = false)
		{
			try
			{
				switch (SelectedSymbol)
				{
				case MergedSelectedSymbols merged:
				{
					// Only symbols with a loaded FieldSetId take part; if none remain, or the
					// merge is invalid or incompatible, the group is cleared.
					var withFieldsSymbols = GetWithLoadedFieldSet(merged.SelectedSymbols, out bool _);

					if (withFieldsSymbols.Length == 0)
					{
						ClearFields();
						return;
					}

					if (merged.HasInvalidSymbols ||
						!merged.AllMergedSymbolsHaveCompatibleFieldSets(queryContext.QueryType, false)
					)
					{
						ClearFields();
						return;
					}

					// Every model built for a merged selection is bound to all loaded symbols, not
					// only to the template.
					var modelFactory = new Func<string, string, MergedFieldModel>(
						(fieldKey, fieldName) => new
						(
							withFieldsSymbols,
							fieldKey,
							fieldName,
							_queryContextSource,
							OnFieldSelectedStateChanged
						)
					);

					var templateSymbol = withFieldsSymbols[0];

					// Carry-over reorders the current collection by the new template, rebinds kept
					// models to the new symbol array and creates models for fields that are new.
					if (allowCarryOver && _currentFields.SelectedFields.IsNonEmpty())
					{
						UpdateSelectedFields(
							_currentFields.SelectedFields!,
							templateSymbol,
							queryContext,
							m => WithSymbols(m, withFieldsSymbols),
							modelFactory
						);

						CurrentFields = new(templateSymbol, _currentFields.SelectedFields!);
					}
					else
					{
						CurrentFields = new
						(
							templateSymbol,
							GetMergedFields
							(
								templateSymbol.GetFieldsFor(QueryContext),
								modelFactory,
								__emptyFieldList
							)
						);
					}
				}
				break;

				case ISelectedSymbolWithFields withFields:
				{
					if (withFields.FieldSetId is null)
					{
						ClearFields();
						return;
					}

					var symbols = new[] { withFields };

					var modelFactory = new Func<string, string, MergedFieldModel>(
						(fieldKey, fieldName) => new
						(
							symbols,
							fieldKey,
							fieldName,
							_queryContextSource,
							OnFieldSelectedStateChanged
						)
					);

					// A single symbol carries models over only when its field set id matches that
					// of the current group; otherwise the list is built afresh.
					if (allowCarryOver &&
						_currentFields.Id == withFields.FieldSetId &&
						_currentFields.SelectedFields.IsNonEmpty()
					)
					{
						UpdateSelectedFields(
							_currentFields.SelectedFields!,
							withFields,
							QueryContext,
							m => WithSymbols(m, symbols),
							modelFactory
						);

						CurrentFields = new(withFields, _currentFields.SelectedFields!);
					}
					else
					{
						CurrentFields = new
						(
							withFields,
							GetMergedFields
							(
								withFields.GetFieldsFor(QueryContext),
								modelFactory,
								__emptyFieldList
							)
						);
					}
				}
				break;

				default:
					ClearFields();
					break;
				}
			}
			finally
			{
				// These run in the finally block, so even early returns that clear the fields
				// announce the new validity and error state.
				RaisePropertyChangedEvent(nameof(SelectionErrorInfo));
				RaisePropertyChangedEvent(nameof(SeasonalFieldSelectionErrorInfo));

				RaisePropertyChangedEvent(nameof(HasValidFieldSelection));
				RaisePropertyChangedEvent(nameof(HasValidSelection));
			}

			void ClearFields()
			{
				CurrentFields = default;
			}

			static MergedFieldModel WithSymbols(MergedFieldModel model, ISelectedSymbolWithFields[] symbols)
			{
				if (model is not null)
				{
					model.Symbols = symbols;

					return model;
				}

				throw new NotSupportedException("Unknown merged field model type: " + (model?.GetType().ToString() ?? "null"));
			}
		}

		private void TryBuildSeasonalFieldModels(QueryContext queryContext)
		{
			ISelectedSymbolWithFields[]? symbols = null;

			if (SelectedSymbol is MergedSelectedSymbols merged)
			{
				// The seasonal list is built only when all merged symbols pass the seasonal
				// compatibility check; otherwise it is cleared.
				if (merged.AllMergedSymbolsHaveCompatibleFieldSets(queryContext, true))
				{
					symbols = merged.SelectedSymbols.OfType<ISelectedSymbolWithFields>().ToArray();
				}
			}
			else if (SelectedSymbol is ISelectedSymbolWithFields withFields)
			{
				if (withFields.FieldSetId is not null)
				{
					symbols = new[] { withFields };
				}
			}

			if (symbols is null || symbols.Length == 0)
			{
				SeasonalFields.Collection = null;
				SelectedSeasonalField = null;
				return;
			}

			// The fields are taken from the first symbol, then restricted to numeric fields that
			// are not in the seasonality-area role.
			var fields = symbols[0].GetFieldsFor(QueryContext, true);

			var modelFactory = new Func<string, string, SeasonalFieldModel?>(
				(fieldKey, fieldName) => new
				(
					symbols,
					fieldKey,
					fieldName
				)
			);

			// A name resolves to a model only if every symbol's field map contains it and a model
			// with that exact name is in SeasonalFields, so the collection must be assigned before
			// this is called.
			var fieldsSelector = new Func<string?, SeasonalFieldModel?>(
				fieldName => fieldName is null ? null : symbols.All(s => s.GetFieldsMap(true).Contains(fieldName)) ?
					SeasonalFields.FirstOrDefault(model => string.Equals(model.Name, fieldName)) : null
			);

			var seasonalFields = GetMergedFields
			(
				fields.Where
				(
					s => s.IsNumeric() && !s.IsInRole(FieldRole.SeasonalityArea)
				),
				modelFactory!,
				__emptySeasonalFieldList
			);

			// The name is read before the collection is replaced, so the previous choice can be
			// looked up again in the new list.
			string? oldSelectedField = SelectedSeasonalField?.Name;

			SeasonalFields.Collection = seasonalFields;

			var newSelectedField = fieldsSelector(oldSelectedField);

			// The fallback order is: the previous name; the seasonal field shared by all symbols;
			// the first symbol's primary seasonality-area-total field; the first listed model. For
			// example, if "X" is gone and both symbols chose "Y", then "Y" is used.
			if (newSelectedField is null)
			{
				string? first = symbols[0].SelectedSeasonalField;

				if (symbols.Length == 1 ||
					symbols.Skip(1).All(s => string.Equals(s.SelectedSeasonalField, first)))
				{
					newSelectedField = fieldsSelector(first);
				}
			}

			if (newSelectedField is null)
			{
				string? primary = TryGetPrimary(symbols[0]);

				newSelectedField = fieldsSelector(primary);
			}

			if (newSelectedField is null)
			{
				string? first = SeasonalFields.FirstOrDefault()?.Name;

				newSelectedField = fieldsSelector(first);
			}

			SelectedSeasonalField = newSelectedField;

			static string? TryGetPrimary(ISelectedSymbolWithFields? symbol)
			{
				if (symbol is null)
				{
					return null;
				}

				foreach (var state in symbol.Fields)
				{
					var field = state.Field;

					if (field.IsPrimaryFor(FieldPrimaryStatus.SeasonalityAreaTotal))
					{
						return field.Name;
					}
				}

				return null;
			}
		}

		private static ISelectedSymbolWithFields[] GetWithLoadedFieldSet(IEnumerable<SelectedSymbolBase> symbols)
		{
			bool _;

			return GetWithLoadedFieldSet(symbols, out _);
		}

		private static ISelectedSymbolWithFields[] GetWithLoadedFieldSet(
			IEnumerable<SelectedSymbolBase> symbols,
			out bool isAnyLoading
		)
		{
			// Set when any field-bearing symbol still has a null FieldSetId, which is read as a
			// field set that is still loading.
			bool isAnyLoadingState = false;

			bool IsWithLoadedFieldSet(ISelectedSymbolWithFields wf)
			{
				if (wf.FieldSetId is null)
				{
					isAnyLoadingState = true;

					return false;
				}

				return true;
			}

			var ret = symbols
				.OfType<ISelectedSymbolWithFields>()
				.Where(withFields => IsWithLoadedFieldSet(withFields))
				.ToArray();

			isAnyLoading = isAnyLoadingState;

			return ret;
		}

		private static IEnumerable<ISelectedSymbolWithFields> ExtractWithLoadedFieldSet(
			IEnumerable<SelectedSymbolBase> symbols
		)
		{
			// Lazy form of the same filter, used where only the first loaded symbol is needed.
			return symbols
				.OfType<ISelectedSymbolWithFields>()
				.Where(withFields => withFields.FieldSetId is not null);
		}

		public static FieldSetId? IsSingleFieldGroup(IEnumerable<ISelectedSymbolWithFields>? symbols)
		{
			if (symbols is null)
			{
				return null;
			}

			// The first non-null id found is kept, and any later mismatch returns null. Ids [null,
			// A, A] give A, while [A, null] gives null. An empty or null sequence also gives null.
			FieldSetId? id = null;

			foreach (var symbol in symbols)
			{
				if (id == null)
				{
					id = symbol.FieldSetId;
				}
				else if (id != symbol.FieldSetId)
				{
					return null;
				}
			}

			return id;
		}

		private void UpdateSelectedFields(
			SuppressableObservableCollection<MergedFieldModel> selectedFields,
			ISelectedSymbolWithFields templateSymbol,
			QueryContext queryContext
		)
		{
			// Suppression batches the Clear and the Adds, so bound views are not left seeing an
			// empty list part way through.
			using (selectedFields.SuppressUpdatesSection())
			{
				var modelMap = new ReadOnlyMap<string, MergedFieldModel>(
					selectedFields.Select(f => new KeyValuePair<string, MergedFieldModel>(f.Name, f))
				);

				var externalMap = templateSymbol.AvailableFields;

				selectedFields.Clear();

				// Keeps only existing models for fields that are available and supported, in
				// template order; no model is created here.
				foreach (var f in templateSymbol.Fields)
				{
					if (externalMap.TryGet(f.Field.Name, out var q) &&
						q.IsSupportedFor(queryContext) &&
						modelMap.TryGetValue(q.Name, out var m)
					)
					{
						selectedFields.Add(m);
					}
				}
			}
		}

		private void UpdateSelectedFields(
			SuppressableObservableCollection<MergedFieldModel> selectedFields,
			ISelectedSymbolWithFields templateSymbol,
			QueryContext queryContext,
			Func<MergedFieldModel, MergedFieldModel>? modelUpdate,
			Func<string, string, MergedFieldModel>? modelFactory
		)
		{
			using (selectedFields.SuppressUpdatesSection())
			{
				var modelMap = new ReadOnlyMap<string, MergedFieldModel>(
					selectedFields.Select(f => new KeyValuePair<string, MergedFieldModel>(f.Name, f))
				);

				var externalMap = templateSymbol.AvailableFields;

				selectedFields.Clear();

				// Existing models go through modelUpdate, and missing ones are made by
				// modelFactory; either delegate is checked only when it is actually needed.
				foreach (var s in templateSymbol.Fields)
				{
					if (externalMap.TryGet(s.Field.Name, out var f) && f.IsSupportedFor(queryContext))
					{
						if (modelMap.TryGetValue(f.Name, out var selected))
						{
							selectedFields.Add
							(
								(modelUpdate ?? throw new ArgumentNullException(nameof(modelUpdate)))(selected)
							);
						}
						else
						{
							selectedFields.Add
							(
								(modelFactory ?? throw new ArgumentNullException(nameof(modelFactory)))(f.Key, f.Name)
							);
						}
					}
				}
			}
		}

		private SuppressableObservableCollection<TFieldModel> GetMergedFields<TFieldModel>(
			IEnumerable<FieldSpec> fields,
			Func<string, string, TFieldModel> modelFactory,
			SuppressableObservableCollection<TFieldModel> emptyCollection
		)
		{
			using var e = fields.GetEnumerator();

			// The source is enumerated only once; a new collection is allocated only when there is
			// at least one field.
			if (e.MoveNext())
			{
				var ret = new SuppressableObservableCollection<TFieldModel>();

				do
				{
					ret.Add(modelFactory(e.Current.Key, e.Current.Name));
				}
				while(e.MoveNext());

				return ret;
			}

			return emptyCollection;
		}

		public FieldSelectionState SelectionState
		{
			get
			{
				// Reads the observed symbol rather than SelectedSymbol, so a selection that does
				// not raise PropertyChanged reports Ok.
				if (_currentSymbol is ISelectedSymbolWithFields withFields)
				{
					return withFields.SelectionState;
				}

				if (_currentSymbol is MergedSelectedSymbols merged)
				{
					if (merged.HasInvalidSymbols ||
						!merged.AllMergedSymbolsHaveCompatibleFieldSets(QueryContext, false)
					)
					{
						return FieldSelectionState.Error;
					}
				}

				return FieldSelectionState.Ok;
			}
		}

		public async ValueTask ApplyCustomFieldSet(
			FieldSet fieldSet,
			IList<string>? selectedFields = null,
			AggregationSpec? aggregationSpec = null
		)
		{
			ExceptionHelpers.ThrowIfNull(fieldSet, nameof(fieldSet));

			List<Task>? tasks = null;

			// All symbols start their work first, and only tasks that are still pending are
			// collected. When every call finishes synchronously, no list is allocated and nothing
			// is awaited.
			foreach (var symbol in Symbols)
			{
				var task = symbol.ApplyCustomFieldSet(fieldSet, selectedFields, aggregationSpec);

				if (!task.IsCompleted)
				{
					tasks ??= new();

					tasks.Add(task.AsTask());
				}
			}

			if (tasks?.Count > 0)
			{
				// A single pending task is awaited directly; several are awaited together through
				// Task.WhenAll.
				if (tasks.Count == 1)
				{
					await tasks.First();
				}
				else
				{
					await Task.WhenAll(tasks);
				}
			}
		}

		public async ValueTask ApplyDefaultFieldSet(AggregationSpec? aggregationSpec = null)
		{
			List<Task>? tasks = null;

			foreach (var symbol in Symbols)
			{
				var task = symbol.ApplyDefaultFieldSet(aggregationSpec);

				if (!task.IsCompleted)
				{
					tasks ??= new();

					tasks.Add(task.AsTask());
				}
			}

			if (tasks?.Count > 0)
			{
				if (tasks.Count == 1)
				{
					await tasks.First();
				}
				else
				{
					await Task.WhenAll(tasks);
				}
			}
		}

		public string SelectionErrorInfo
		{
			get
			{
				// A single symbol reports its own text, mapped to empty when null; a merged
				// selection checks validity first, then field-set compatibility.
				if (_currentSymbol is ISelectedSymbolWithFields withFields)
				{
					return withFields.SelectionErrorInfo ?? string.Empty;
				}

				if (_currentSymbol is MergedSelectedSymbols merged)
				{
					if (merged.HasInvalidSymbols)
					{
						return "Current symbol selection contains invalid symbols.";
					}

					if (!merged.AllMergedSymbolsHaveCompatibleFieldSets(QueryContext, false))
					{
						return "Current symbol selection contains incompatible sets of fields.";
					}
				}

				return string.Empty;
			}
		}

		public string SeasonalFieldSelectionErrorInfo
		{
			get
			{
				// Uses the seasonal form of the compatibility check, matching
				// TryBuildSeasonalFieldModels.
				if (_currentSymbol is MergedSelectedSymbols merged)
				{
					if (!merged.AllMergedSymbolsHaveCompatibleFieldSets(QueryContext, true))
					{
						return "Current symbol selection contains incompatible sets of fields.";
					}
				}

				return string.Empty;
			}
		}

		public bool MoveFields(string[] fieldNames, int index)
		{
			var selectedFields = _currentFields.SelectedFields;

			// Moving needs at least one built field model to anchor against.
			if (selectedFields is null || selectedFields.Count <= 0)
			{
				return false;
			}

			return SelectedSymbol switch
			{
				MergedSelectedSymbols merged
					=> MoveFieldsForMerged(merged, selectedFields, fieldNames, index),

				ISelectedSymbolWithFields withFields
					=> MoveFields(withFields, selectedFields, fieldNames, index),

				_ => false
			};
		}

		private bool MoveFieldsForMerged(
			MergedSelectedSymbols merged,
			IList<MergedFieldModel> selectedFields,
			string[] fieldNames,
			int index
		)
		{
			var withFields = GetWithLoadedFieldSet(merged.SelectedSymbols);

			if (withFields.Length == 0)
			{
				return false;
			}

			var templateSymbol = withFields[0];

			// Only moves while the template still matches the built group, so the indices refer to
			// the models on screen.
			if (!ReferenceEquals(templateSymbol, _currentFields.TemplateSymbol))
			{
				return false;
			}

			if (MoveFields(templateSymbol, selectedFields, fieldNames, index))
			{
				// After the template is reordered, its resulting order is copied to every other
				// loaded symbol, starting from the second.
				string[] ordered = templateSymbol.GetFieldsFor(QueryContext).Select(f => f.Name).ToArray();

				for (int i = 1; i < withFields.Length; ++i)
				{
					withFields[i].SetFieldOrder(ordered);
				}

				return true;
			}

			return false;
		}

		private bool MoveFields(
			ISelectedSymbolWithFields withFields,
			IList<MergedFieldModel> selectedFields,
			string[] fieldNames,
			int index
		)
		{
			// An index past the end places the fields after the last model; otherwise they go
			// before the model at index. With [A,B,C], index 1 puts them before B, and index 5
			// puts them next to C.
			return index >= selectedFields.Count
				? withFields.MoveFields(fieldNames, selectedFields[selectedFields.Count - 1].Key, RelativePosition.NextTo)
				: withFields.MoveFields(fieldNames, selectedFields[index].Key, RelativePosition.Before);
		}
	}
}
