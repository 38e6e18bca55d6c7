/*
 * Maps integer GV5 wire type markers to labels that name each value's encoding: scalar or vector,
 * string encoding and length-prefix width, price-base-code integer width, or compression.
 */
namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Provides display names for GV5 wire type markers.
    /// </summary>
    internal static class Gv5FieldType
    {
        /// <summary>
        /// Stateless lookup; numbers between the listed markers, such as 7, 9, 17, 24 and 26, have
        /// no label of their own.
        /// </summary>
        public static string NameOf(int typeMarker)
        {
            switch (typeMarker)
            {
                case 0: return "Empty";
                case 1: return "Double";
                case 2: return "Int16";
                case 3: return "Int32";
                case 4: return "Int64";
                case 5: return "Price-base-code (Int32)";
                case 6: return "Price-base-code (UInt32)";
                case 8: return "Price-base-code (Int64)";
                // The labels for markers 10 and 11 differ only in the width of the length prefix
                // before the UTF-8 bytes.
                case 10: return "UTF-8 string (UInt16 length)";
                case 11: return "UTF-8 string (Int32 length)";
                case 12: return "UTF-16 string (Int32 length)";
                case 13: return "Date";
                case 14: return "Time-of-day";
                case 15: return "Blob";
                case 16: return "GZip compressed UTF-8 string";
                case 18: return "Int16 vector";
                case 19: return "Int32 vector";
                case 20: return "Int64 vector";
                case 21: return "Price-base-code vector (Int32)";
                case 22: return "Price-base-code vector (UInt32)";
                case 23: return "Price-base-code vector (Int64)";
                case 25: return "UTF-8 string vector (UInt16 length)";
                case 27: return "Date vector";
                case 28: return "Time-of-day vector";
                case 29: return "Boolean";
                case 30: return "Boolean vector";
                case 31: return "Date-time";
                case 32: return "Date-time vector";
                case 33: return "Reset";
                case 34: return "Annual date";
                case 35: return "Annual date vector";
                case 36: return "GZip compressed UTF-8 string vector";
                // Negative values, gaps and anything above 36 all fall through to Unknown rather
                // than throwing.
                default: return "Unknown";
            }
        }
    }
}
