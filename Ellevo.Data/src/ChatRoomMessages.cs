using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Messages of a chat room.
    /// </summary>
    public interface ChatRoomMessages : WithSynchronizationStatus, IReadOnlyObservableCollection<ChatMessage>
    {
    }
}
