using System.Collections.ObjectModel;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// A selected symbol with the fields it offers and the user's field selection.
    /// </summary>
    public interface ISelectedSymbolWithFields : ISelectedSymbol
    {
        FieldSetId FieldSetId { get; }

        FieldsMap AvailableFields { get; }

        ReadOnlyObservableCollection<FieldState> Fields { get; }

        ISymbolFieldStates UnderlyingFieldSet { get; }

        FieldSelectionState SelectionState { get; }

        string SelectionErrorInfo { get; }

        /// <summary>
        /// The field a seasonal table shows for the symbol.
        /// </summary>
        string SelectedSeasonalField { get; set; }

        bool this[string fieldName] { get; set; }

        bool MoveFields(string[] fieldNames, string targetKey, RelativePosition position);

        void SetFieldOrder(string[] fieldNames);
    }
}
