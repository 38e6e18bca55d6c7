using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Invitations to join private chat rooms.
    /// </summary>
    public interface ChatInvitations : WithSynchronizationStatus, IReadOnlyObservableCollection<ChatRoomInvitation>
    {
    }
}
