namespace Ellevo.Connectivity.IpcClient
{
    public sealed partial class LiveDynamicQueryUpdate
    {
        public partial struct UpdateEnumerator
        {
            /// <summary>
            /// Moves to the next field; with skipEmpty, fields whose value is empty (not sent in this
            /// update) are passed over.
            /// </summary>
            public bool MoveNext()
            {
                while (++_fieldIndex < _values.Length)
                {
                    var value = _values[_fieldIndex];
                    if (_skipEmpty && value.IsEmpty)
                        continue;
                    Current = new DynamicFieldUpdate(_fieldIndex, value);
                    return true;
                }

                _fieldIndex = _values.Length;
                Current = DynamicFieldUpdate.GetEmpty(-1);
                return false;
            }
        }
    }
}
