/*
 * Groups four field specs: the first, last, minimum and maximum values. Init accessors let an
 * object initializer replace what the constructor set.
 */
using Ellevo.Data;

namespace Storm.Layout
{
    public sealed class OhlcFieldSet
    {
        public FieldSpec First { get; init; }
        public FieldSpec Last { get; init; }
        public FieldSpec Min { get; init; }
        public FieldSpec Max { get; init; }

        public OhlcFieldSet(FieldSpec first, FieldSpec last, FieldSpec min, FieldSpec max) {
            First = first;
            Last = last;
            Min = min;
            Max = max;
        }
    }
}
