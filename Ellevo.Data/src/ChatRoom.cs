using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Chat room access record.
    /// </summary>
    public interface ChatRoom : WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Chat room name.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Chat room type.
        /// </summary>
        ChatRoomType Type { get; }
        /// <summary>
        /// Whether local participant is connected.
        /// </summary>
        bool? Connected { get; }

        /// <summary>
        /// Chat room participants. 
        /// </summary>
        ChatRoomParticipants Participants { get; }

        /// <summary>
        /// Chat room messages.
        /// </summary>
        ChatRoomMessages Messages { get; }

        /// <summary>
        /// Sends a message to the chat room.
        /// </summary>
        /// <param name="text">message text</param>
        /// <param name="attachment">message attachment (optional)</param>
        /// <returns></returns>
        SynchronizedResult<bool?> SendMessage(string text, ChatMessageAttachment? attachment = null);

        /// <summary>
        /// Invites participant(s) to join this chat room. Requires appropriate data permissioning. 
        /// </summary>
        /// <param name="gvUserName">Bravetia user name, can be provided as a domain\account or just an account name.</param>
        /// <returns></returns>
        SynchronizedResult<bool?> Invite(string gvUserName);
    }
}
