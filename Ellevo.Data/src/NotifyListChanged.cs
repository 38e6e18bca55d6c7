using System;

namespace Ellevo.Data
{
    public enum ListChangeType
    {
        Added,
        Changed,
        Removed,
        Reset,
        // Names callers give to the members above, and members of their own.
        ItemAdded = Added,
        ItemDeleted = Removed
    }

    public interface NotifyListChanged
    {
        event Action<NotifyListChanged, ListChangeType, int> ListChanged;
        object Cookie { get; set; }
    }

}
