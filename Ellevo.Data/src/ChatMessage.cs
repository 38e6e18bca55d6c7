using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Chat message immutable record.
    /// </summary>
    public interface ChatMessage
    {
        /// <summary>
        /// Time (in UTC) when message is sent.
        /// </summary>
        DateTime TimeUtc { get; }
        /// <summary>
        /// Message text
        /// </summary>
        string Text { get; }
        /// <summary>
        /// Message sender.
        /// </summary>
        ChatRoomParticipant Sender { get; }
        /// <summary>
        /// Message attachment. 
        /// </summary>
        ChatMessageAttachment? Attachment { get; }
    };
}
