namespace Ellevo.Data
{
    /// <summary>
    /// Chat functionality access record.
    /// </summary>
    public interface ChatFacet : MarketConnection
    {
        /// <summary>
        /// Returns <see cref="ChatService"/> object. 
        /// </summary>
        /// <returns></returns>
        ChatService GetChatService();
    }
}
