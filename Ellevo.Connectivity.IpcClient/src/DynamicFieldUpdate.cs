/*
 * Pairs a field's position in the query's field list with its new value. GetEmpty and GetReset
 * build updates that carry FieldValueConstants.Empty or FieldValueConstants.Reset.
 */
namespace Ellevo.Connectivity.IpcClient
{
    public readonly struct DynamicFieldUpdate
    {
        public readonly int Index;
        public readonly FieldValue Value;

        public DynamicFieldUpdate(int fieldIndex, FieldValue value)
        {
            Index = fieldIndex;
            Value = value;
        }

        public static DynamicFieldUpdate GetEmpty(int index) => new DynamicFieldUpdate(index, FieldValueConstants.Empty);

        public static DynamicFieldUpdate GetReset(int index) => new DynamicFieldUpdate(index, FieldValueConstants.Reset);
    }
}
