using System.ComponentModel;

namespace Ellevo.Data
{
    /// <summary>
    /// Represents chat room participant. 
    /// </summary>
    public interface ChatRoomParticipant : ChatParticipantInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Whether it is the local participant.
        /// </summary>
        bool IsLocal { get; }

        /// <summary>
        /// Present, Disconnected, Offline
        /// </summary>
        ChatRoomPresence Presence { get; }
    }
}
