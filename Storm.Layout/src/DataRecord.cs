/*
 * Immutable pairing of a date with an untyped value; Value may hold any object.
 */
using System;

namespace Storm.Layout
{
    public readonly struct DataRecord
    {
        public readonly DateTime Date;
        public readonly object Value;
        public DataRecord(DateTime date, object value)
        {
            Date = date;
            Value = value;
        }
    }
}
