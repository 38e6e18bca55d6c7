using System.Drawing;
using System.Linq;

namespace Ellevo.Data
{
    /// <summary>
    /// Interface that represents Chat Participant common properties.
    /// </summary>
    public interface ChatParticipantInfo
    {
        /// <summary>
        /// Chat participant's account name. 
        /// </summary>
        string AccountName { get; }

        /// <summary>
        /// Chat participant's name. 
        /// Might be an abbreviated form of full name.
        /// Provided as a member to efficiently differentiate participants. 
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Color of avatar. 
        /// Will be back-filled from the user preferences if not set by chat participant.
        /// </summary>
        Color? Color { get; }

        /// <summary>
        /// Chat participant's avatar.
        /// Will be back-filled from the user preferences if not set by chat participant.
        /// </summary>
        string Avatar { get; }
    }
}
