using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Type of chat invitation. 
    /// </summary>
    public enum ChatInvitationFlag
    {
        /// <summary>
        /// Indicates that chat participant has been invited to join the chat.
        /// </summary>
        Invited = 0,
        /// <summary>
        /// Indicates that chat invitation no longer exists.
        /// </summary>
        Revoked = 1
    }
}
