namespace Ellevo.Data
{
    /// <summary>
    /// Chat room type.
    /// </summary>
    public enum ChatRoomType
    {
        /// <summary>
        /// Pre-registered chat room.
        /// </summary>
        PreDefined = 0,
        /// <summary>
        /// Private chat room.
        /// </summary>
        Private = 1
    }
}
