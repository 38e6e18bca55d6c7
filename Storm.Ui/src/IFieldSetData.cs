using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A field set as <see cref="FieldSetCompatibilityChecker"/> compares it: its id and its fields.
    /// </summary>
    internal interface IFieldSetData
    {
        FieldSetId Id { get; }

        FieldsMap AvailableFields { get; }
    }
}
