using System.Collections.Generic;

namespace QuadeRex.Collections {
    /// <summary>
    /// An immutable dictionary taking strings as keys, stored as a compact prefix tree,
    /// optimized for memory usage and the Try-Get pattern
    /// </summary>
    public class StringMap<T, TComparer> : StringMapBase<T, TComparer>
    where TComparer : IComparer<char>, IEqualityComparer<char> {
        public StringMap(IEnumerable<KeyValuePair<string, T>> values, TComparer comparer) : base(values, hashingThreshold: 8, comparer) { }
        public StringMap(IEnumerable<KeyValuePair<string, T>> values, int hashingThreshold, TComparer comparer) : base(values, hashingThreshold, comparer) { }
    }

    public class StringMap<T> : StringMap<T, StringMap.OrdinalComparer> {
        public StringMap(IEnumerable<KeyValuePair<string, T>> values, StringMap.OrdinalComparer comparer = default) : base(values, hashingThreshold: 8, comparer) { }
        public StringMap(IEnumerable<KeyValuePair<string, T>> values, int hashingThreshold, StringMap.OrdinalComparer comparer = default) : base(values, hashingThreshold, comparer) { }
    }
}
