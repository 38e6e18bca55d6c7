using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Chat rooms the user can join.
    /// </summary>
    public interface ChatRooms : WithSynchronizationStatus, IReadOnlyObservableCollection<ChatRoomInfo>
    {
    }
}
