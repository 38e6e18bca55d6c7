using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Participants of a chat room.
    /// </summary>
    public interface ChatRoomParticipants : WithSynchronizationStatus, IReadOnlyObservableCollection<ChatRoomParticipant>
    {
    }
}
