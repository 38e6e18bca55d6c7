/*
 * Null-aware extension accessors for IWithCode and IWithDescription, plus a lookup by code over
 * any sequence. GetCode throws when the target is null, while the Safe variants return a fallback
 * instead.
 */
using System;
using System.Collections.Generic;

namespace Ellevo.Data
{
    public static class CodeAndDescHelpers
    {
        public static string GetCode(this IWithCode? code, string? nullReferenceExceptionText = null)
        {
            // Raises NullReferenceException explicitly, carrying the caller's message when one is
            // supplied.
            if (code == null)
            {
                if (nullReferenceExceptionText == null)
                    throw new NullReferenceException();
                else
                    throw new NullReferenceException(nullReferenceExceptionText);
            }

            return code.Code;
        }

        public static string? SafeGetCode(this IWithCode? code, string? defaultCode = null)
        {
            if (code != null)
                return code.Code;
            else
                return defaultCode;
        }

        public static string? SafeGetDescription(this IWithDescription? desc)
        {
            if (desc != null)
                return desc.Description;
            else
                return null;
        }

        /// <summary>
        /// Returns null for a null or empty collection. It also returns null when nothing matches,
        /// unless firstIfNone is set, in which case it returns the first element.
        /// </summary>
        public static T? GetByCode<T>(this IEnumerable<T> collection, string? code, bool firstIfNone = false)
            where T : class, IWithCode
        {
            if (collection == null)
                return null;

            // The sequence is enumerated once. The first element is remembered before searching so
            // firstIfNone can return it without starting a second pass.
            using var iter = collection.GetEnumerator();
            if (iter.MoveNext())
            {
                var first = iter.Current;

                // A null code skips the search entirely, so the result is the first element with
                // firstIfNone and null otherwise. Matching is ordinal and case-sensitive, and the
                // earliest match wins.
                if (code != null)
                {
                    var curr = first;
                    for (;;)
                    {
                        if (string.Equals(code, curr.Code))
                            return curr;
                        if (!iter.MoveNext())
                            break;
                        curr = iter.Current;
                    }
                }

                if (firstIfNone)
                    return first;
            }

            return null;
        }
    }
}
