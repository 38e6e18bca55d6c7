using System.Collections.Generic;

namespace QuadeRex.Collections {
    /// <summary>
    /// An immutable dictionary taking strings as keys and value types as values, stored as a compact prefix tree,
    /// optimized for memory usage and the Try-Get pattern
    /// </summary>
    public class StringMapByRef<T, TComparer> : StringMapBase<T, TComparer>
    where T : struct
    where TComparer : IComparer<char>, IEqualityComparer<char> {
        public StringMapByRef(IEnumerable<KeyValuePair<string, T>> values, TComparer comparer) : base(values, hashingThreshold: 8, comparer) { }
        public StringMapByRef(IEnumerable<KeyValuePair<string, T>> values, int hashingThreshold, TComparer comparer) : base(values, hashingThreshold, comparer) { }
    }

    public class StringMapByRef<T> : StringMapByRef<T, StringMap.OrdinalComparer> where T : struct {
        public StringMapByRef(IEnumerable<KeyValuePair<string, T>> values, StringMap.OrdinalComparer comparer = default) : base(values, hashingThreshold: 8, comparer) { }
        public StringMapByRef(IEnumerable<KeyValuePair<string, T>> values, int hashingThreshold, StringMap.OrdinalComparer comparer = default) : base(values, hashingThreshold, comparer) { }
    }
}
