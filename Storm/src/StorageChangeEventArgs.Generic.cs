using System;
using Ellevo.Data;

namespace Storm
{
    /// <summary>
    /// Describes a change of a storage over the range from Begin to End; End may be null.
    /// </summary>
    public struct StorageChangeEventArgs<T> where T : struct, IStandardDailyBar
    {
        public HistoryStorage<T> Source;
        public StorageChangeType ChangeType;
        public DateTime Begin;
        public DateTime? End;
    }
}
