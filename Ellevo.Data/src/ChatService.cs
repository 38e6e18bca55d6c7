using System;
using System.Drawing;
using System.Linq;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides access to chat service.
    /// </summary>
    public interface ChatService : WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// Account name.
        /// </summary>
        string AccountName { get; }
        /// <summary>
        /// Screen name.
        /// </summary>
        string ScreenName { get; }
        /// <summary>
        /// Avatar.
        /// </summary>
        string Avatar { get; }
        /// <summary>
        /// Avatar color.
        /// </summary>
        Color? Color { get; }

        /// <summary>
        /// Currently available chat rooms.
        /// </summary>
        ChatRooms AvailableRooms { get; }
        /// <summary>
        /// Invitations to join private chat rooms.
        /// </summary>
        ChatInvitations ChatInvitations { get; }

        /// <summary>
        /// Returns chat room object. 
        /// </summary>
        /// <param name="roomInfo">room info acquited from <see cref="AvailableRooms"/> or <see cref="ChatInvitations"/></param>
        /// <returns></returns>
        ChatRoom JoinChatRoom(ChatRoomInfo roomInfo);
        /// <summary>
        /// Creates private chat room.
        /// </summary>
        /// <returns></returns>
        SynchronizedResult<string> CreatePrivateChatRoom();
        /// <summary>
        /// Creates chat room
        /// </summary>
        /// <param name="name">chat room name</param>
        /// <returns></returns>
        SynchronizedResult<bool?> CreateChatRoom(string name);
        /// <summary>
        /// Deletes chat room"/>.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        SynchronizedResult<bool?> DeleteChatRoom(string name);
        /// <summary>
        /// Updates chat service information.
        /// </summary>
        /// <param name="screenName">screen name</param>
        /// <param name="avatar">avatar</param>
        /// <param name="color">color</param>
        /// <returns></returns>
        SynchronizedResult<bool?> UpdateInfo(string screenName, string avatar, Color? color);
    }
}
