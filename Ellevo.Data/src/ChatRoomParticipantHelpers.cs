/*
 * Orders chat participants with nulls last. Participants are ranked by account name ignoring case,
 * then by name and avatar compared ordinally, then by colour. A participant with no colour ranks
 * before one with a colour.
 */
#nullable enable

using System;
using System.Drawing;

using QuadeRex;

namespace Ellevo.Data
{
    public static class ChatRoomParticipantHelpers
    {
        private static int CompareColors(Color x, Color y)
        {
            // Packs each colour as alpha, red, green and blue bytes into one unsigned value, so
            // alpha dominates, then red, then green, then blue. Example: opaque red 0xFFFF0000
            // ranks above opaque green 0xFF00FF00.
            var colorX = ((uint)x.A << 24) | ((uint)x.R << 16) | ((uint)x.G << 8) |  ((uint)x.B);
            var colorY = ((uint)y.A << 24) | ((uint)y.R << 16) | ((uint)y.G << 8) |  ((uint)y.B);
            return colorX.CompareTo(colorY);
        }

        public static int Compare(ChatParticipantInfo? x, ChatParticipantInfo? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return 1;
            if (y == null) return -1;

            int result;

            // Only the account name ignores case; the later string checks are ordinal and
            // case-sensitive.
            result = StringComparer.OrdinalIgnoreCase.Compare(x.AccountName, y.AccountName);
            if (result != 0) return result;

            result = string.CompareOrdinal(x.Name, y.Name);
            if (result != 0) return result;

            result = string.CompareOrdinal(x.Avatar, y.Avatar);
            if (result != 0) return result;

            // Colour is the last criterion. When both participants have a colour, the packed ARGB
            // values decide. If only x has one it ranks higher, and if only y has one x ranks
            // lower.
            if (x.Color != null)
            {
                if (y.Color == null) return 1;

                return CompareColors(x.Color.Value, y.Color.Value);
            }
            else
            {
                if (y.Color != null) return -1;
            }

            return 0;
        }
    }
}
