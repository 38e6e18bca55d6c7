/*
 * Keeps a fixed array where each key hashes to exactly one slot, so setting a key whose slot is
 * already occupied evicts the earlier entry, and later lookups for that evicted key miss.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuadeRex.Collections
{
  public sealed class AssociativeCache<TKey, TValue>
  {
    private readonly Slot[] _slots;
    private readonly IEqualityComparer<TKey> _comparer = EqualityComparer<TKey>.Default;

    public AssociativeCache(int size)
    {
      _slots = new Slot[size];
    }
    public AssociativeCache(int size, IEqualityComparer<TKey> comparer)
    {
      _slots = new Slot[size];
      _comparer = comparer;
    }

    public void Set(TKey key, TValue value)
    {
      // Masking clears the sign bit so the index is never negative: a hash of -5 with 8 slots
      // gives 2147483643 % 8 = 3. A size of 0 makes this a division by zero.
      var idx = (_comparer.GetHashCode(key) & int.MaxValue) % _slots.Length;

      _slots[idx].Key = key;
      _slots[idx].Value = value;
      _slots[idx].Filled = true;
    }

    public bool TryGet(TKey key, out TValue value)
    {
      var idx = (_comparer.GetHashCode(key) & int.MaxValue) % _slots.Length;

      // Filled tells a stored default key apart from a never-written or flushed slot.
      if (_slots[idx].Filled && _comparer.Equals(key, _slots[idx].Key))
      {
        value = _slots[idx].Value;
        return true;
      }
      value = default(TValue);
      return false;
    }

    public void Flush()
    {
      for(var i = 0; i < _slots.Length; i++)
      {
        _slots[i] = default(Slot);
      }
    }


    private struct Slot
    {
      public TKey Key;
      public TValue Value;
      public bool Filled;
    }
  }
}
