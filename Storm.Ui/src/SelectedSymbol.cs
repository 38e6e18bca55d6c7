using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A symbol picked for a history or quote table: its options (<see cref="SelectedSymbolCommon"/>), the fields its
    /// field set offers and the ones selected. A custom field set (the seasonal one) may stand in for the symbol's own,
    /// which stays reachable as <see cref="UnderlyingFieldSet"/>.
    /// </summary>
    public partial class SelectedSymbol : SelectedSymbolCommon, ISelectedSymbolWithFields
    {
        private ObservableCollection<FieldState> _fieldStates = new ObservableCollection<FieldState>();
        private string _selectedSeasonalField;
        private string _selectionErrorInfo;
        private int _applyCount;

        public SelectedSymbol(SymbolResolutionResult leaf, MarketConnection connection, SymbolSelectionContext selectionContext,
                              SymbolData symbolData, FieldSet fieldSet, IList<string> selectedFields, AggregationSpec? aggregationSpec)
            : base(leaf, connection, selectionContext)
        {
            Fields = new ReadOnlyObservableCollection<FieldState>(_fieldStates);
            Start(fieldSet, selectedFields, aggregationSpec);
        }

        /// <summary>
        /// A symbol read back from a table.
        /// </summary>
        public SelectedSymbol(SymbolResolutionResult leaf, MarketConnection connection, SymbolData symbolData, SymbolSelectionContext selectionContext,
                              FieldSet fieldSet, IList<string> selectedFields = null, AggregationSpec? aggregationSpec = null)
            : base(leaf, connection, symbolData, selectionContext)
        {
            Fields = new ReadOnlyObservableCollection<FieldState>(_fieldStates);
            Start(fieldSet, selectedFields, aggregationSpec);
        }

        public FieldSetId FieldSetId { get; private set; }

        public FieldsMap AvailableFields { get; private set; }

        /// <summary>
        /// The fields of the field set shown; a new list each time a field set is applied.
        /// </summary>
        public ReadOnlyObservableCollection<FieldState> Fields { get; private set; }

        public ISymbolFieldStates UnderlyingFieldSet { get; private set; }

        public FieldSelectionState SelectionState => _selectionErrorInfo == null ? FieldSelectionState.Ok : FieldSelectionState.Error;

        public string SelectionErrorInfo => _selectionErrorInfo;

        /// <summary>
        /// The exchange currency is read off the resolved symbol.
        /// </summary>
        public SynchronizationStatus CurrencyStatus => ResolutionResult.Status;

        public bool IsConversionSupported => ResolutionResult.IsValidSymbol == true;

        public bool? IsValidSymbol => ResolutionResult.IsValidSymbol;

        public string SelectedSeasonalField
        {
            get => _selectedSeasonalField;
            set
            {
                if (_selectedSeasonalField != value)
                {
                    _selectedSeasonalField = value;
                    OnPropertyChanged(nameof(SelectedSeasonalField));
                }
            }
        }

        public bool this[string fieldName]
        {
            get => _fieldStates.Any(f => f.IsSelected && f.Field.Name == fieldName);
            set
            {
                var state = _fieldStates.FirstOrDefault(f => f.Field.Name == fieldName);
                if (state != null)
                    state.IsSelected = value;
            }
        }

        /// <summary>
        /// Shows the fields of <paramref name="fieldSet"/> in place of the symbol's own, selecting
        /// <paramref name="selectedFields"/> (the primary fields for <paramref name="aggregationSpec"/> when null).
        /// </summary>
        public ValueTask ApplyCustomFieldSet(FieldSet fieldSet, IList<string> selectedFields = null, AggregationSpec? aggregationSpec = null)
        {
            return new ValueTask(ApplyAsync(fieldSet, selectedFields, aggregationSpec));
        }

        /// <summary>
        /// Shows the symbol's own fields again, selecting the primary ones for <paramref name="aggregationSpec"/>.
        /// </summary>
        public ValueTask ApplyDefaultFieldSet(AggregationSpec? aggregationSpec = null)
        {
            return new ValueTask(ApplyAsync(null, null, aggregationSpec));
        }

        private async void Start(FieldSet fieldSet, IList<string> selectedFields, AggregationSpec? aggregationSpec)
        {
            await ApplyAsync(fieldSet, selectedFields, aggregationSpec);
        }

        private async Task ApplyAsync(FieldSet customFieldSet, IList<string> selectedFields, AggregationSpec? aggregationSpec)
        {
            int apply = ++_applyCount;
            Status = SynchronizationStatus.Synchronizing;
            FieldSet ownFieldSet;
            try
            {
                await ResolutionResult.WaitAsync();
                if (ResolutionResult.IsValidSymbol != true)
                {
                    Fail("Symbol not found.");
                    return;
                }

                ownFieldSet = Connection.AsFacet<FieldSetFacet>().GetFieldSet(Leaf.GetFieldSetKey());
                await ownFieldSet.WaitAsync();
                if (customFieldSet != null)
                    await customFieldSet.WaitAsync();
            }
            catch (SynchronizationStatusErrorException ex)
            {
                if (apply == _applyCount)
                    Fail($"Failed to retrieve available fields, reason: {ex.Message}");
                return;
            }

            if (apply != _applyCount)
                return;

            var fieldSet = customFieldSet ?? ownFieldSet;
            var queryContext = aggregationSpec != null
                ? QueryContext.From(aggregationSpec.Value)
                : SelectionContext is SymbolSelectionContext.Quote or SymbolSelectionContext.QuoteShared ? QueryContexts.Quote : QueryContexts.Daily;

            FieldSetId = fieldSet.Id;
            AvailableFields = new FieldsMap(fieldSet.Fields);
            UnderlyingFieldSet = customFieldSet != null ? new UnderlyingFieldStates(ownFieldSet, queryContext) : null;

            _fieldStates = new ObservableCollection<FieldState>(MakeStates(fieldSet, queryContext, selectedFields));
            Fields = new ReadOnlyObservableCollection<FieldState>(_fieldStates);

            _selectionErrorInfo = null;
            ErrorMessage = null;
            Status = SynchronizationStatus.Stable;
            OnPropertyChanged(nameof(FieldSetId));
            OnPropertyChanged(nameof(AvailableFields));
            OnPropertyChanged(nameof(Fields));
            OnPropertyChanged(nameof(UnderlyingFieldSet));
            OnPropertyChanged(nameof(SelectionState));
            OnPropertyChanged(nameof(SelectionErrorInfo));
        }

        private static IEnumerable<FieldState> MakeStates(FieldSet fieldSet, QueryContext queryContext, IList<string> selectedFields)
        {
            foreach (var field in fieldSet.Fields)
            {
                bool selected = selectedFields != null
                    ? selectedFields.Contains(field.Name)
                    : field.IsPrimaryFor(queryContext);
                yield return new FieldState(field, selected);
            }
        }

        private void Fail(string message)
        {
            _selectionErrorInfo = message;
            ErrorMessage = message;
            Status = SynchronizationStatus.Error;
            OnPropertyChanged(nameof(SelectionState));
            OnPropertyChanged(nameof(SelectionErrorInfo));
        }

        private sealed class UnderlyingFieldStates : ISymbolFieldStates
        {
            public UnderlyingFieldStates(FieldSet fieldSet, QueryContext queryContext)
            {
                AvailableFields = new FieldsMap(fieldSet.Fields);
                FieldStates = new ReadOnlyObservableCollection<FieldState>(
                    new ObservableCollection<FieldState>(MakeStates(fieldSet, queryContext, null)));
            }

            public FieldsMap AvailableFields { get; }

            public ReadOnlyObservableCollection<FieldState> FieldStates { get; }
        }
    }
}
