/*
 * Orders chat messages with nulls last. Messages are ranked by UTC time, then sender (delegating
 * to ChatRoomParticipantHelpers), then text ordinally, then attachment. The first non-zero
 * comparison decides.
 */
#nullable enable

using System;

namespace Ellevo.Data
{
    public static class ChatMessageHelpers
    {
        public static int Compare(ChatMessage? x, ChatMessage? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Returning 1 for a null x places null messages after every non-null one.
            if (x == null) return 1;
            if (y == null) return -1;

            int result;

            result = DateTime.Compare(x.TimeUtc, y.TimeUtc);
            if (result != 0) return result;

            result = ChatRoomParticipantHelpers.Compare(x.Sender, y.Sender);
            if (result != 0) return result;

            result = string.CompareOrdinal(x.Text, y.Text);
            if (result != 0) return result;

            // Nullable.Compare ranks a missing attachment below any present one.
            result = Nullable.Compare(x.Attachment, y.Attachment);
            if (result != 0) return result;

            return result;
        }
    }
}
