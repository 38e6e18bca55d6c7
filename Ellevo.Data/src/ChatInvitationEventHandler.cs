namespace Ellevo.Data
{
    /// <summary>
    /// Chat service invitation event handler.
    /// </summary>
    /// <param name="sender"><see cref="ChatService"/> object.</param>
    /// <param name="chatRoomName">room name</param>
    /// <param name="invitationFlag">type of invitation event</param>
    public delegate void ChatInvitationEventHandler(ChatService sender, string chatRoomName, ChatInvitationFlag invitationFlag);
}
