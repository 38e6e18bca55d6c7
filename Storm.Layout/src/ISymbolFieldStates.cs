using System.Collections.ObjectModel;

namespace Storm.Layout
{
    /// <summary>
    /// The available fields of a field set and the user's selection among them.
    /// </summary>
    public interface ISymbolFieldStates
    {
        FieldsMap AvailableFields { get; }

        ReadOnlyObservableCollection<FieldState> FieldStates { get; }
    }
}
