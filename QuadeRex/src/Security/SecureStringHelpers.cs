using System;
using System.Runtime.InteropServices;
using System.Security;

namespace QuadeRex.Security
{
    public static class SecureStringHelpers
    {
        /// <summary>
        /// A read-only secure copy of the string.
        /// </summary>
        public static SecureString ToSecureString(this string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            var result = new SecureString();
            foreach (var c in value)
                result.AppendChar(c);

            result.MakeReadOnly();
            return result;
        }

        /// <summary>
        /// The plain text of the secure string; null for null.
        /// </summary>
        public static string ToUnsecureString(this SecureString value)
        {
            if (value == null)
                return null;

            var ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr, value.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// A read-only copy, which the caller owns; null for null.
        /// </summary>
        public static SecureString GetReadOnlyCopy(this SecureString value)
        {
            if (value == null)
                return null;

            var copy = value.Copy();
            copy.MakeReadOnly();
            return copy;
        }

        /// <summary>
        /// Makes the (writable) target hold the characters of the source; an empty string for null.
        /// </summary>
        public static void SetFrom(SecureString target, SecureString source)
        {
            target.Clear();
            foreach (var c in source.ToUnsecureString() ?? string.Empty)
                target.AppendChar(c);
        }

        public static bool IsNullOrEmpty(SecureString value) => value == null || value.Length == 0;

        /// <summary>
        /// True when both are null or hold the same characters.
        /// </summary>
        public static bool Equals(SecureString x, SecureString y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x == null || y == null || x.Length != y.Length)
                return false;

            return string.Equals(x.ToUnsecureString(), y.ToUnsecureString(), StringComparison.Ordinal);
        }
    }
}
