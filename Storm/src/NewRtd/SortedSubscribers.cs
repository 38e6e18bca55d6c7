/*
 * Keeps a set of struct values in one array sorted by a comparer, with a parallel bit array that
 * marks removed slots instead of shifting elements. Removal finds the slot by binary search and
 * sets its bit. Adding merges the live elements with the sorted new items into a fresh array,
 * which also drops every marked slot. Each removal starts or extends a quiet period of one-second
 * delays, after which a continuation compacts the array to its live items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using QuadeRex.Collections;

namespace Storm.NewRtd {
internal class SortedSubscribers<T> : IEnumerable<T> where T : struct {
    private readonly IComparer<T>   _comparer;
    private          CollectionState _state;

    /// <summary>
    /// Number of live elements; a removal lowers it at once while its slot stays in the array until
    /// compaction, so it can be less than the array length.
    /// </summary>
    public int Count { get; private set; }

    public bool IsEmpty { get => _state.IsEmpty; }

    /// <summary>
    /// Yields default(T) when nothing is live, which cannot be told apart from a stored default(T);
    /// GetMinOrDefault takes an explicit fallback.
    /// </summary>
    public T Min { get => _state.GetMin(); }

    public T Max { get => _state.GetMax(); }

    public T GetMinOrDefault(in T fallback) => _state.GetMinOrDefault(fallback);

    public T GetMaxOrDefault(in T fallback) => _state.GetMaxOrDefault(fallback);

    public SortedSubscribers() : this(Comparer<T>.Default) { }

    public SortedSubscribers(IComparer<T> comparer) {
        _comparer = comparer;
        _state    = CollectionState.Empty;
    }

    /// <summary>
    /// Both bounds are inclusive: for elements [10,20,30], from 15 and to 30 enumerate 20 and 30.
    /// </summary>
    public Enumerator GetSubscribersBetween(in T from, in T to) => _state.MakeEnumerator(from, to, _comparer);

    /// <summary>
    /// Returns how many values were not already present, since the merge keeps one copy of values
    /// equal to existing ones.
    /// </summary>
    public int AddRange(SortedSet<T> subs) {
        if (subs.Count == 0)
            return 0;
        var origCount = Count;
        UnionWithSorted(subs);
        return Count - origCount;
    }

    /// <summary>
    /// A SortedSet is already ordered and duplicate-free, so it skips the heap sort.
    /// </summary>
    public int AddRange(IEnumerable<T> subs) {
        if (subs is SortedSet<T> sortedSet)
            return AddRange(sortedSet);

        var origCount = Count;
        UnionWith(subs);
        return Count - origCount;
    }

    public bool Remove(in T sub) {
        if (_state.Remove(sub, _comparer)) {
            OnItemsRemoved(1);
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// When no quiet period is running, one is started and its continuation is scheduled on the
    /// current synchronization context; FromCurrentSynchronizationContext throws if the calling
    /// thread has none. Later removals only flag activity so the running period extends.
    /// </summary>
    private void OnItemsRemoved(int itemsRemovedCount) {
        Count -= itemsRemovedCount;
        if (_gatheringChanges == null) {
            var taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            _gatheringChanges = GatherChangesAsync().ContinueWith(OnGatheringFinished,
                taskScheduler);
        } else {
            _changesDetectedRecently = true;
        }
    }

    /// <summary>
    /// The heap output is copied into a List because UnionWithSorted enumerates its argument twice
    /// (Count and GetEnumerator), and popping through the iterator a second time would find the
    /// heap already empty.
    /// </summary>
    private void UnionWith(IEnumerable<T> newSubs) {
        var heap = new BinaryHeap<T>(newSubs.Count(), _comparer);

        foreach (var sub in newSubs)
            heap.Push(sub);

        UnionWithSorted(new List<T>(GetAndRemoveElements(heap)));
    }

    /// <summary>
    /// Expects newSubs in ascending comparer order. Existing [1,3,5] merged with new [3,4]: 1 is
    /// taken, the equal 3s advance both sides keeping the new one, 4 is taken, then the existing
    /// tail adds 5, giving [1,3,4,5].
    /// </summary>
    private void UnionWithSorted<U>(U newSubs) where U : IEnumerable<T> {
        using var  existingSubsEnumerator = _state.MakeEnumerator();
        using var  newSubsEnumerator      = newSubs.GetEnumerator();
        var        itemsCount             = newSubs.Count();
        // Upper bound on the result size, because the existing enumerator yields only the Count
        // live elements.
        var        merged                 = new T[Count + itemsCount];
        int        res                    = 0;
        bool       nextExisting           = existingSubsEnumerator.MoveNext();
        bool       nextNew                = newSubsEnumerator.MoveNext();
        var       nextItem                = nextExisting && nextNew;

        while (nextItem) {
            int cmp = _comparer.Compare(existingSubsEnumerator.Current, newSubsEnumerator.Current);
            if (cmp < 0) {
                merged[res++] = existingSubsEnumerator.Current;
                nextExisting  = existingSubsEnumerator.MoveNext();
                nextItem      = nextItem && nextExisting;
            } else {
                merged[res++] = newSubsEnumerator.Current;
                if (cmp == 0) {
                    nextExisting = existingSubsEnumerator.MoveNext();
                    nextItem     = nextItem && nextExisting;
                }
                nextNew       = newSubsEnumerator.MoveNext();
                nextItem      = nextItem && nextNew;
            }
        }

        // At most one side still has items once the loop ends, so only that tail is copied.
        if (nextExisting) {
            do {
                merged[res++] = existingSubsEnumerator.Current;
            } while (existingSubsEnumerator.MoveNext());
        } else if (nextNew) {
            do {
                merged[res++] = newSubsEnumerator.Current;
            } while (newSubsEnumerator.MoveNext());
        }

        // Shrinks by the number of equal pairs collapsed; in the example above, 5 slots become 4.
        if (res < merged.Length)
            Array.Resize(ref merged, res);
        Count  = merged.Length;
        // The new state's bit array is all clear, so every earlier removal is gone and Count
        // matches the array length.
        _state = new CollectionState(merged);
    }

    /// <summary>
    /// Holds one sorted element array and its removal flags. Adds replace the whole instance rather
    /// than editing it, so enumerators built earlier keep reading the old arrays.
    /// </summary>
    private sealed class CollectionState {
        public T[]              Elements { get; }
        public BitArray         Removed  { get; }
        public static CollectionState Empty { get; } = new(EmptyArray<T>.Instance);

        public string ToDebugString() {
            var sb = new System.Text.StringBuilder();
            sb.Append($"Elements ({Elements.Length})");
            for (var i = 0; i < Elements.Length; ++i)
                sb.Append(", ").Append(i).Append(": ").Append(Elements[i]);
            sb.AppendLine();
            sb.Append($"Removed ({Removed.Length})");
            for (var i = 0; i < Removed.Length; ++i)
                sb.Append(", ").Append(i).Append(": ").Append(Removed[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Linear scan of the flags; a zero-length state counts as empty.
        /// </summary>
        public bool IsEmpty {
            get {
                for (int i = 0; i < Removed.Count; ++i) {
                    if (!Removed[i])
                        return false;
                }

                return true;
            }
        }

        public CollectionState(T[] array) {
            Elements = array;
            Removed  = new BitArray(array.Length);
        }

        /// <summary>
        /// Returns false when the value is absent or its slot is already flagged, so removing twice
        /// lowers Count only once.
        /// </summary>
        public bool Remove(in T element, IComparer<T> comparer) {
            int idx = Array.BinarySearch(Elements, element, comparer);
            if (idx < 0 || Removed[idx])
                return false;
            Removed[idx] = true;
            return true;
        }

        public Enumerator MakeEnumerator() => new Enumerator(Elements, Removed);

        /// <summary>
        /// A negative BinarySearch result is the complement of the insertion point. The start
        /// becomes the first index not below from, and the end is exclusive: one past an exact
        /// match of to, or the insertion point when to is absent.
        /// </summary>
        public Enumerator MakeEnumerator(in T from, in T to, IComparer<T> comparer) {
            int from1 = Array.BinarySearch(Elements, from, comparer);
            int to1   = Array.BinarySearch(Elements, to, comparer);
            if          (from1 < 0) {
                from1 = ~from1;
            }

            if          (to1 < 0) {
                to1 = ~to1;
            } else {
                ++to1;
            }

            return new Enumerator(Elements, Removed, from1, to1);
        }

        public bool HasElementsBetween(in T from, in T to, IComparer<T> comparer) {
            int from1 = Array.BinarySearch(Elements, from, comparer);
            int to1   = Array.BinarySearch(Elements, to, comparer);
            if          (from1 < 0) {
                from1 = ~from1;
            }

            if          (to1 < 0) {
                to1 = ~to1;
            } else {
                ++to1;
            }

            for (int i = from1; i < to1; ++i) {
                if (!Removed[i])
                    return true;
            }

            return false;
        }

        public T GetMinOrDefault(in T fallback) {
            for (int i = 0; i < Elements.Length; ++i) {
                if (!Removed[i])
                    return Elements[i];
            }

            return fallback;
        }

        public T GetMin() => GetMinOrDefault(default);

        public T GetMaxOrDefault(in T fallback) {
            for (int i = Elements.Length - 1; i >= 0; --i) {
                if (!Removed[i])
                    return Elements[i];
            }

            return fallback;
        }

        public T GetMax() => GetMaxOrDefault(default);
    }

    /// <summary>
    /// Non-null while a quiet period and its compaction are pending.
    /// </summary>
    private Task            _gatheringChanges;
    /// <summary>
    /// Set by removals during a quiet period, so the delay loop runs another second.
    /// </summary>
    private bool            _changesDetectedRecently;
    /// <summary>
    /// Shares the state's arrays, so it sees bits flagged later but not a state replaced by a later
    /// add or compaction.
    /// </summary>
    public struct Enumerator : IEnumerator<T> {
        private readonly T[]               _arr;
        private readonly BitArray          _removed;
        private readonly int               _from;
        private readonly int               _to;
        private          int               _index;

        public Enumerator(T[] arr, BitArray removed) : this(arr, removed, 0, arr.Length) { }

        public Enumerator(T[] arr, BitArray removed, int indexFrom, int indexTo) {
            _arr                    = arr;
            _removed                = removed;
            // Starts one slot before the range so the first MoveNext checks indexFrom itself.
            _from                   = indexFrom - 1;
            _to                     = indexTo;
            _index                  = _from;
        }

        /// <summary>
        /// Valid only after MoveNext has returned true; before that the index is one below the
        /// range start.
        /// </summary>
        public T Current => _arr[_index];
        object IEnumerator.Current => Current;
        public void Dispose() { }

        public bool MoveNext() {
            for (int i = _index + 1; i < _to; ++i) {
                if (!_removed[i]) {
                    _index = i;
                    return true;
                }
            }

            return false;
        }

        public void Reset() {
            _index = _from;
        }
    }

    /// <summary>
    /// Lazy: each element is popped from the heap only when the caller asks for it.
    /// </summary>
    private static IEnumerable<T> GetAndRemoveElements(BinaryHeap<T> heap) {
        while (heap.Count > 0)
            yield return heap.Pop();
    }
    /// <summary>
    /// Copies only unflagged slots in order, so the result stays sorted with Count elements; when
    /// no slot is flagged, the state is left as it is.
    /// </summary>
    private void OnGatheringFinished(Task gathering) {
        if (Count == 0) {
            _state = CollectionState.Empty;
        } else if (Count < _state.Elements.Length) {
            var newElements = new T[Count];
            int j           = 0;

            var elements = _state.Elements;
            var removed  = _state.Removed;
            for (int i = 0; i < elements.Length; ++i) {
                if (!removed[i])
                    newElements[j++] = elements[i];
            }

            _state = new CollectionState(newElements);
        }
        _gatheringChanges = null;
    }

    /// <summary>
    /// Finishes only after a full second passes with no new removal being flagged.
    /// </summary>
    private async Task GatherChangesAsync() {
        do {
            _changesDetectedRecently = false;
            await Task.Delay(TimeSpan.FromSeconds(1));
        } while (_changesDetectedRecently);
    }

    public Enumerator GetEnumerator() => _state.MakeEnumerator();
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
}
