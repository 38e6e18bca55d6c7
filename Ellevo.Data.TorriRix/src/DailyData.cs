/*
 * Wraps a CustomFieldsStorage with a manual reference count; each IncrementRefCount is balanced by
 * a Dispose, and the callback runs when the count returns to zero.
 */
using System;

namespace Ellevo.Data.TorriRix {
  internal class DailyData : IDisposable {
    public DailyData(CustomFieldsStorage storage, Action callOnDispose) {
      Storage = storage;
      _callOnDispose = callOnDispose;
    }

    public CustomFieldsStorage Storage { get; private set; }

    public void IncrementRefCount() {
      _refCount++;
    }

    public void Dispose() {
      _refCount--;
      if (_refCount == 0) {
        _callOnDispose();
      }
    }

    private readonly Action _callOnDispose;
    private int _refCount;
  }
}
