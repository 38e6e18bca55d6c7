/*
 * Prepares a field name for a MIME-style header. Names containing any character above 127 are
 * wrapped in a quoted UTF-8 Base64 encoded-word, names containing a space, a control character or
 * a special character are wrapped in double quotes, and all other names are returned unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ellevo.Connectivity.AvalancheClient
{
    // <summary>
    // Utility for proper encoding and quoting of field names.
    // </summary>
    internal static class MimeHelper
    {
        const string Specials = "()<>@,;:\\\"/[]?={}";

        /// <summary>
        /// Index is a character code 0 to 127; true marks characters that can appear in a name
        /// without quoting.
        /// </summary>
        static readonly bool[] _safeChars = GetSafeChars();

        static bool[] GetSafeChars()
        {
            bool[] bits = new bool[128];
            // Only visible ASCII (33 to 126) starts as safe, so spaces, control characters and 127
            // require quoting.
            for (int i = 33; i < 127; i++)
            {
                bits[i] = true;
            }

            string specials = Specials;
            for (int idx = 0; idx < specials.Length; idx++)
            {
                int i = specials[idx];
                bits[i] = false;
            }

            return bits;
        }

        /// <summary>
        /// For example, "a b" becomes "\"a b\"", while a name with an accented letter becomes
        /// "\"=?utf-8?B?...?=\"" carrying its UTF-8 bytes in Base64.
        /// </summary>
        public static string EncodeFieldName(string s)
        {
            if (RequiresEncoding(s))
            {
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                return string.Format(CultureInfo.InvariantCulture, "\"=?utf-8?B?{0}?=\"", encoded);
            }
            else if (RequiresQuoting(s))
            {
                return string.Format(CultureInfo.InvariantCulture, "\"{0}\"", s);
            }
            else
            {
                return s;
            }
        }

        static private bool RequiresEncoding(string s)
        {
            return s.Any(c => c > 127);
        }

        static private bool RequiresQuoting(string s)
        {
            // Only reached after RequiresEncoding has returned false, so every character is at
            // most 127 and the 128-entry table lookup stays in range.
            return s.Any(c => !_safeChars[c]);
        }
    }
}
