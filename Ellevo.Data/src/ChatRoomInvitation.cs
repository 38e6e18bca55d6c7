/*
 * Immutable value for an invitation to a chat room: the room name and type, an invitation flag,
 * and an optional inviter screen name. Equality compares all four fields, with both strings
 * compared ordinally and case-sensitively.
 */
#nullable enable

using System;
using QuadeRex;

namespace Ellevo.Data
{
    public struct ChatRoomInvitation : IEquatable<ChatRoomInvitation>
    {
        public string ChatRoomName { get; }
        public ChatRoomType ChatRoomType { get; }
        public ChatInvitationFlag InvitationFlag { get; }
        public string? InviterScreenName { get; }

        public ChatRoomInvitation(string chatRoomName, ChatRoomType chatRoomType, ChatInvitationFlag invitationFlag, string? inviterScreenName)
        {
            // The room name is required; the inviter screen name may be null.
            if (chatRoomName == null) throw new ArgumentNullException(nameof(chatRoomName));

            ChatRoomName = chatRoomName;
            ChatRoomType = chatRoomType;
            InvitationFlag = invitationFlag;
            InviterScreenName = inviterScreenName;
        }

        public bool Equals(ChatRoomInvitation other)
        {
            // String.Equals here is ordinal and case-sensitive, and two null inviter names count
            // as equal.
            return ChatRoomType == other.ChatRoomType
                && InvitationFlag == other.InvitationFlag
                && String.Equals(ChatRoomName, other.ChatRoomName)
                && String.Equals(InviterScreenName, other.InviterScreenName);
        }

        public override bool Equals(object? obj)
        {
            return obj is ChatRoomInvitation && Equals((ChatRoomInvitation)obj);
        }

        public override int GetHashCode()
        {
            // The inviter screen name is not hashed. Equal invitations still share the three
            // fields that are hashed, so hashing stays consistent with Equals.
            return HashCodeUtils.Combine(ChatRoomType, ChatRoomName, InvitationFlag);
        }
    }
}
