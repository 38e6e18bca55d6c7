using System;

namespace Ellevo.Data
{
    public enum ListChangeType
    {
        Added,
        Changed,
        Removed,
        Reset
    }

    public interface NotifyListChanged
    {
        event Action<NotifyListChanged, ListChangeType, int> ListChanged;
        object Cookie { get; set; }
    }

}
