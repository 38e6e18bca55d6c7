using System.Collections;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    public sealed partial class FieldsCollection
    {
        /// <summary>The field of that name and where a row holds its value.</summary>
        public bool TryGetValue(string name, out FieldInfo info)
        {
            var found = _nameToFieldInfoMap.TryGetValue(name, out var index);
            info = found ? _fields[index] : __emptyFieldInfo;
            return found;
        }

        public readonly partial struct FieldAccess
        {
            public int Count => _fields.Count;

            public Field this[int index] => _fields[index].Field;
        }

        public partial struct FieldEnumerator
        {
            public Field Current => _fields[_currentIndex].Field;

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_currentIndex < _fields.Count;
        }

        public partial struct SpecEnumerator
        {
            public FieldSpec Current => _fields[_currentIndex].Spec;

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_currentIndex < _fields.Count;
        }
    }
}
