namespace Ellevo.Data
{
    /// <summary>
    /// Chat room presence.
    /// </summary>
    public enum ChatRoomPresence
    {
        /// <summary>
        /// Participant is actively present.
        /// </summary>
        Present = 0,
        /// <summary>
        /// Participant has disconnected.
        /// </summary>
        Disconnected = 1,
        /// <summary>
        /// Participant is offline.
        /// </summary>
        Offline = 2
    }
}
