/*
 * An immutable set of field updates, built from a row of values and a skipEmpty flag and
 * enumerated as DynamicFieldUpdate items. Each of the three GetEnumerator forms creates a fresh
 * enumerator. That lets OnFieldsUpdated walk the same update again after FieldsUpdatedCallback has
 * stored its values.
 */
using System.Collections;
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Connectivity.IpcClient
{
    public sealed partial class LiveDynamicQueryUpdate : IEnumerable<DynamicFieldUpdate>
    {
        private readonly ReadOnlyArray<FieldValue> _values;
        private readonly bool _skipEmpty;

        internal LiveDynamicQueryUpdate(ReadOnlyArray<FieldValue> values, bool skipEmpty)
        {
            _values = values;
            _skipEmpty = skipEmpty;
        }

        /// <summary>
        /// The public overload returns the struct, so foreach avoids boxing the enumerator.
        /// </summary>
        public UpdateEnumerator GetEnumerator() => new UpdateEnumerator(_values, _skipEmpty);

        IEnumerator<DynamicFieldUpdate> IEnumerable<DynamicFieldUpdate>.GetEnumerator() => new UpdateEnumerator(_values, _skipEmpty);

        IEnumerator IEnumerable.GetEnumerator() => new UpdateEnumerator(_values, _skipEmpty);

        public partial struct UpdateEnumerator : IEnumerator<DynamicFieldUpdate>
        {
            private readonly ReadOnlyArray<FieldValue> _values;
            private readonly bool _skipEmpty;
            private int _fieldIndex;

            /// <summary>
            /// Starts before the first field, with Current an empty update at index -1, and Reset
            /// returns to that same state.
            /// </summary>
            internal UpdateEnumerator(ReadOnlyArray<FieldValue> values, bool skipEmpty)
            {
                _values = values;
                _skipEmpty = skipEmpty;
                _fieldIndex = -1;
                Current = DynamicFieldUpdate.GetEmpty(-1);
            }

            public DynamicFieldUpdate Current { get; private set; }

            object IEnumerator.Current => Current;

            public void Reset()
            {
                _fieldIndex = -1;
                Current = DynamicFieldUpdate.GetEmpty(-1);
            }

            public void Dispose() { }
        }
    }
}
