/*
 * Pairs a snapshot of field values with a map from field name to reader delegate, so values are
 * read by name.
 */
#nullable enable
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Collections;

namespace Storm.NewRtd
{
    internal struct FieldValueReader
    {
        private readonly FieldValues _values;
        private readonly StringMap<FieldValues.SlowReader> _readers;

        public FieldValueReader(in FieldValues values, StringMap<FieldValues.SlowReader> readers)
        {
            _values = values;
            _readers = readers;
        }

        /// <summary>
        /// Default instance with a null reader map, which IsNone detects.
        /// </summary>
        public static FieldValueReader None { get; }

        public object? GetValue(string field)
        {
            if (_readers.TryGetValue(field, out var valueGetter))
            {
                return valueGetter(in _values);
            }
            else
            {
                // Unknown fields yield null, like a reader returning null.
                return null;
            }
        }

        public bool IsNone
        {
            get { return _readers == null; }
        }
    }
}
